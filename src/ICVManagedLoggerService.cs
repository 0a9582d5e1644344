/*
 * Defines the logging contract. It has severity-based Write overloads that record the calling
 * member and line on their own, a verbosity check and the current level, and older DebugLvl calls
 * marked obsolete. The two derived interfaces add no members, so they are separate types with the
 * same contract.
 */
using System.Runtime.CompilerServices;

namespace GALLANIX.WebServer.Services
{
    public interface ICVManagedLoggerService
    {
        [System.Obsolete]
        void DebugLvl(string function, int DebugLvl, object xmlObj);

        [System.Obsolete]
        void DebugLvl(string function, int DebugLvl, string umessage, params object[] argList);

        [System.Obsolete]
        void DebugLvl(string function, int DebugLvl, ulong JobId, string umessage, params object[] argList);

        /// <summary>
        /// The priority attribute makes the compiler pick this overload over the others in this
        /// interface whenever it applies. For example, Write(sev, null) binds here as a string
        /// message rather than to the Exception overload.
        /// </summary>
        [OverloadResolutionPriority(1)]
        void Write(Severity severity, string message, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0);

        void Write(Severity severity, System.Exception ex, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0);

        void Write(Severity severity, string message, ProcessingInfoBase conditionalData, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0);

        void Write(Severity severity, string message, string conditionalData, [CallerMemberName] string __lM = "", [CallerLineNumber] int __lN = 0);        

        bool IsLogVerboseEnough(Severity severity, string __lM = "");
        int CurrentLogLevel { get;  }
    }

    public interface ICVEntityCacheLoggerService : ICVManagedLoggerService
    {
    }

    public interface ICVRequestResponseLogger : ICVManagedLoggerService
    {
    }
}
