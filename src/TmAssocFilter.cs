/*
 * Attaches one filter to a task by TaskId and the Task navigation. The filter is an integer type
 * and value pair with flags.
 */
using System;

namespace GALLANIX.WebServer.Services
{
    public class TmAssocFilter
    {
        public int AssocFilterId { get; set; }
        public int TaskId { get; set; }
        public int FilterType { get; set; }
        public int FilterValue { get; set; }
        public int Flags { get; set; }


        public virtual TmTask Task { get; set; }
    }
}
