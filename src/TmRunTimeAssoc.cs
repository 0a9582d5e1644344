/*
 * Attaches a string of time zone names to a run time. Each row has its own nullable next run time,
 * flags, processed and firing bytes, and an integer job start time.
 */
using System;

namespace GALLANIX.WebServer.Services
{
    public class TmRunTimeAssoc
    {
        public int RunTimeAssocId { get; set; }

        public int RunTimeId { get; set; }

        public string TimeZoneNames { get; set; }

        public DateTime? NextRunTime { get; set; }

        public int Flags { get; set; }

        public byte Processed { get; set; }

        public byte Firing { get; set; }

        public int JobStartTime { get; set; }

        public virtual TmRunTime RunTime { get; set; }
    }
}
