/*
 * Joins a schedule pattern to a subtask, with flags and disabled, deleted and scheduling bytes,
 * and navigations to both ends.
 */
using System;

namespace GALLANIX.WebServer.Services
{
    public class TmPatternAssoc
    {
        public int PatternAssocId { get; set; }
        public int PatternId { get; set; }
        public int SubTaskId { get; set; }
        public int Flags { get; set; }
        public byte Disabled { get; set; }
        public byte Deleted { get; set; }
        public byte Scheduling { get; set; }


        public virtual TmPattern Pattern { get; set; }
        public virtual TmSubTask SubTask { get; set; }
    }
}
