/*
 * Defines a schedule pattern: frequency settings, skip rules, an active start and end window, time
 * zone and calendar ids, and state bytes. It also links to its owner user and to three child
 * collections: subtask links, repeat rules and run times.
 */
using System;
using System.Collections.Generic;

namespace GALLANIX.WebServer.Services
{
    public class TmPattern
    {

        /// <summary>
        /// All three collections start as empty sets, so a new pattern can be filled without null
        /// checks. None of the three element types override equality, so members are matched by
        /// reference.
        /// </summary>
        public TmPattern()
        {
            TmPatternAssocs = new HashSet<TmPatternAssoc>();
            this.TmRepeatPattern = new HashSet<TmRepeatPattern>();
            TmRunTimes = new HashSet<TmRunTime>();
        }

  
        public int PatternId { get; set; }

        public string Name { get; set; }

        public int OwnerId { get; set; }

        public int Status { get; set; }

        public int Flags { get; set; }

        public int FreqType { get; set; }

        public int FreqInterval { get; set; }

        public int FreqRelativeInterval { get; set; }

        public int FreqRecurrenceFactor { get; set; }

        public int FreqSubdayInterval { get; set; }

        public int SkipOccurence { get; set; }

        public int SkipDayNumber { get; set; }

        /// <summary>
        /// The active dates are nullable, but the matching time fields are plain ints. A date may
        /// therefore be unset while its time still reads 0 by default.
        /// </summary>
        public DateTime? ActiveStartDate { get; set; }

        public int ActiveStartTime { get; set; }

        public DateTime? ActiveEndDate { get; set; }

        public int ActiveEndTime { get; set; }

        public int ActiveEndOccurence { get; set; }

        public int Created { get; set; }

        public int Modified { get; set; }

        public int TzId { get; set; }

        public int CalendarId { get; set; }

        public string Description { get; set; }

        public int LocalStartDate { get; set; }

        public int LocalEndDate { get; set; }

        public byte Disabled { get; set; }

        public byte Deleted { get; set; }

        public byte Scheduling { get; set; }

        public int FreqRestartInterval { get; set; }

        public virtual Umusers Owner { get; set; }

        public virtual ICollection<TmPatternAssoc> TmPatternAssocs { get; set; }

        public virtual ICollection<TmRepeatPattern> TmRepeatPattern { get; set; }

        public virtual ICollection<TmRunTime> TmRunTimes { get; set; }
    }
}
