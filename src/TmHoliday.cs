/*
 * Ties a holiday id to a client group and a client, with integer start and end times.
 */
namespace GALLANIX.WebServer.Services
{
    public class TmHoliday
    {
        public int Id { get; set; }
        public int ClientGroupId { get; set; }
        public int ClientId { get; set; }
        public int HolidayId { get; set; }
        public int StartTime { get; set; }
        public int EndTime { get; set; }
    }
}
