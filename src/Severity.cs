using System.Diagnostics;
using CvEntitiesMsg;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Values are not contiguous (10, 20, 99), so compare by size rather than by position.
    /// </summary>
    public enum Severity
    {
        /// <summary>
        /// 0 disables logging entirely.
        /// </summary>
        Null = 0,       // No messages
        Fatal = 1,      // Only fatal errors, exception traces and message content dumps
        Error = 2,      // Fatal errors and all other non-fatal errors
        Warning = 3,    // Error messages and warnings
        Flow = 4,       // Least detail required to understand the system's call flow
        Info = 5,       // Request content, response content, important information
        /// <summary>
        /// Gaps above Info leave room for levels in between without renumbering.
        /// </summary>
        Verbose = 10,   // More information - remote call parameters etc.
        Trace = 20,     // Debug Trace information - call flow details
        Diag = 99,      // Diagnostics severity - captures everything
        None = Null,    // Same as Null
        Warn = Warning, // Same as Warning
        Debug = Trace,  // Same as Trace
    }
}
