/*
 * Stores one option value for a subtask as a string, tied by a long OptionId to its
 * TmStaticTaskOption definition.
 */
using System;

namespace GALLANIX.WebServer.Services
{
    public class TmSubTaskOptions
    {
        public int Id { get; set; }
        public int SubTaskId { get; set; }
        public long OptionId { get; set; }
        public int Type { get; set; }
        public string Value { get; set; }

        public virtual TmStaticTaskOption TmStaticTaskOption { get; set; }
        public virtual TmSubTask SubTask { get; set; }
    }
}
