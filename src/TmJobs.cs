/*
 * Holds one job under a job request. Predecessor is a long like JobId. TimeToStart is nullable, so
 * it may be unset.
 */
namespace GALLANIX.WebServer.Services
{
    public class TmJobs
    {
        public long JobId { get; set; }

        public int JobRequestId { get; set; }

        public long Predecessor { get; set; }

        public int Status { get; set; }

        public int? TimeToStart { get; set; }

        public virtual TmJobRequest JobRequest { get; set; }
    }
}
