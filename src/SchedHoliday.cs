/*
 * Describes a holiday span as separate integer year, month, day, hour, minute and second fields
 * for both its start and its end. It also carries a description and client, group and policy ids.
 */
namespace GALLANIX.WebServer.Services
{
    public class SchedHoliday
    {
        /// <summary>
        /// Nothing here checks that the start parts form a valid date or come before the end parts.
        /// </summary>
        public int StartYear { get; set; }

        public int StartMonth { get; set; }

        public int StartDay { get; set; }

        public int StartHour { get; set; }

        public int StartMinute { get; set; }

        public int StartSecond { get; set; }

        public int EndYear { get; set; }

        public int EndMonth { get; set; }

        public int EndDay { get; set; }

        public int EndHour { get; set; }

        public int EndMinute { get; set; }

        public int EndSecond { get; set; }

        public int Modified { get; set; }

        public string Description { get; set; }

        public int ClientId { get; set; }

        public int GroupId { get; set; }

        public int Id { get; set; }

        public int VtPolicyId { get; set; }
    }
}
