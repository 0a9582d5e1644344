/*
 * Holds one repeat rule of a schedule pattern. It names the occurrence, day and long day number it
 * applies on, plus a time zone id, an exception byte and a description.
 */
using System;

namespace GALLANIX.WebServer.Services
{
    public class TmRepeatPattern
    {
        public int RepeatId { get; set; }

        public int PatternId { get; set; }

        public int OnOccurence { get; set; }

        public int OnDay { get; set; }

        public int RepeatOn { get; set; }

        public long OnDayNumber { get; set; }

        public int Created { get; set; }

        public int Modified { get; set; }

        public int TzId { get; set; }

        public byte Exception { get; set; }

        public string Description { get; set; }

        public virtual TmPattern Pattern { get; set; }
    }
}
