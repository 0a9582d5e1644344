/*
 * Cache lifetimes read as seconds; OneHour is 3600, Permanent is int.MaxValue.
 */
namespace GALLANIX.WebServer.Services
{
    public enum ApplicationCacheEvictionRule
    {
        Permanent = int.MaxValue,
        Temporary = 600,
        OneHour = 3600,
        TwentyMinutes = 1200
    }
}
