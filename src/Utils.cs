using System.Runtime.CompilerServices;

namespace GALLANIX.WebServer.Services
{
    public static class Utils
    {
        /// <summary>
        /// The name of the calling method, for log lines.
        /// </summary>
        public static string GetCurrentMethodName([CallerMemberName] string name = "") => name;
    }
}
