/*
 * Represents one job request for a task and subtask. It records operation type, origin and user,
 * and holds a collection of TmJobs rows.
 */
using System.Collections.Generic;

namespace GALLANIX.WebServer.Services
{
    public class TmJobRequest
    {
        public TmJobRequest()
        {
            // The job set starts empty. TmJobs does not override equality, so members are compared
            // by reference.
            this.TmJobs = new HashSet<TmJobs>();
        }


        public int JobRequestId { get; set; }

        public int TaskId { get; set; }

        public int SubTaskId { get; set; }

        public int SubTaskType { get; set; }

        public int OperationType { get; set; }

        public int InitiatedFrom { get; set; }

        public int UserId { get; set; }

        public int Created { get; set; }

        public string SubOperationType { get; set; }

        public virtual ICollection<TmJobs> TmJobs { get; set; }
    }
}
