/*
 * Holds a time zone as names and plain integers. There is a base bias plus separate standard-time
 * and daylight-time biases. Each of those two has its own month, day-of-week, day and seconds
 * fields. A Windows standard name and flags are also kept.
 */
using System;

namespace GALLANIX.WebServer.Services
{
    public class SchedTimeZone
    {
        public int TimeZoneId { get; set; }

        public string TimeZoneName { get; set; }

        public string TimeZoneStdName { get; set; }

        public int Dstflag { get; set; }

        public int Bias { get; set; }

        public int Stdbias { get; set; }

        public int Stdmonth { get; set; }

        public int StddayOfWeek { get; set; }

        public int Stdday { get; set; }

        public int Stdseconds { get; set; }

        public int Dstbias { get; set; }

        public int Dstmonth { get; set; }

        public int DstdayOfWeek { get; set; }

        public int Dstday { get; set; }

        public int Dstseconds { get; set; }

        public int Flags { get; set; }

        public string WindowsTimeZoneStdName { get; set; }
    }
}
