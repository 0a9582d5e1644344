/*
 * Holds one run-time row of a schedule pattern, with an occurrence number, flags, processed and
 * firing bytes, and a collection of TmRunTimeAssoc entries.
 */
using System;
using System.Collections.Generic;

namespace GALLANIX.WebServer.Services
{
    public class TmRunTime
    {

        public TmRunTime()
        {
            this.TmRunTimeAssoc = new HashSet<TmRunTimeAssoc>();
        }


        public int RunTimeId { get; set; }

        public int PatternId { get; set; }

        public int Occurence { get; set; }

        public int Flags { get; set; }

        /// <summary>
        /// NextRunTime and NextTime are both nullable, so either may be unset independently of the
        /// other.
        /// </summary>
        public DateTime? NextRunTime { get; set; }

        public byte Processed { get; set; }

        public byte Firing { get; set; }

        public int? NextTime { get; set; }

        public virtual TmPattern Pattern { get; set; }

        public virtual ICollection<TmRunTimeAssoc> TmRunTimeAssoc { get; set; }
    }
}
