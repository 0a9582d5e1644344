using System.Threading;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Values that flow with the current asynchronous call, such as the id of the request being
    /// logged.
    /// </summary>
    public static class CVAsyncConsts
    {
        public static readonly AsyncLocal<string> LoggerRequestId = new AsyncLocal<string>();
    }
}
