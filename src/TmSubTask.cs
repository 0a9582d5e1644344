/*
 * Represents one subtask of a task, with its type, operation, order and state bytes. It has a
 * single TmSubTaskXmloptions reference and collections of pattern links and option values.
 */
using System;
using System.Collections.Generic;

namespace GALLANIX.WebServer.Services
{
    public class TmSubTask
    {
       
        /// <summary>
        /// Both collections start empty, so links and options can be added to a new subtask without
        /// null checks. The element types do not override equality, so they match by reference.
        /// </summary>
        public TmSubTask()
        {
            TmPatternAssocs = new HashSet<TmPatternAssoc>();
            this.TmSubTaskOptions = new HashSet<TmSubTaskOptions>();
        }


        public int SubTaskId { get; set; }

        public string SubTaskName { get; set; }

        public int TaskId { get; set; }

        public int SubTaskType { get; set; }

        public int OperationType { get; set; }

        public int Flags { get; set; }

        public int SubTaskOrder { get; set; }

        public byte Deleted { get; set; }

        public byte Uninstalled { get; set; }

        public byte DefaultTask { get; set; }

        public string SubOperationType { get; set; }

        public virtual TmTask Task { get; set; }

        public virtual TmSubTaskXmloptions TmSubTaskXmloptions { get; set; }

        public virtual ICollection<TmPatternAssoc> TmPatternAssocs { get; set; }

        public virtual ICollection<TmSubTaskOptions> TmSubTaskOptions { get; set; }
    }
}
