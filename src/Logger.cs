/*
 * Provides file-backed logging: a base logger that writes through a named file logger from
 * LogUtil, and two subclasses that differ only in the log file name. The base constructor reads
 * the virtual LogFileName, so a subclass override that returns a constant takes effect for that
 * instance. Write maps a Severity to a numeric level and passes the message, caller name, thread
 * id and current request id to the file logger. It also echoes the line to Trace when a debugger
 * is attached or the trace setting parses as true. The overloads that take an exception or extra
 * data build one message and then call that Write.
 */
using System.Diagnostics;
using System.Text;
using CVWebLibStandard;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;
using System;
using System.Threading;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Http;


namespace GALLANIX.WebServer.Services
{
    public class CVEntityCacheLoggerServiceImpl :
        CVManagedLoggerServiceImpl, ICVEntityCacheLoggerService                                    
    {
        /// <summary>
        /// Only the file name differs; all writing logic is inherited.
        /// </summary>
        protected override string LogFileName => "CVEntityCache";

        public CVEntityCacheLoggerServiceImpl(IHttpContextAccessor context, IConfiguration config,
            IServiceProvider serviceProvider) : base(context, config, serviceProvider)
        {

        }
    }
    public class CVRequestResponseLogger :
        CVManagedLoggerServiceImpl, ICVRequestResponseLogger                                    
    {
        protected override string LogFileName => "WebServerRequestResponse";

        public CVRequestResponseLogger(IHttpContextAccessor context, IConfiguration config,
            IServiceProvider serviceProvider) : base(context, config, serviceProvider)
        {

        }
    }

    public class CVManagedLoggerServiceImpl : ICVManagedLoggerService
    {
        private IConfiguration Config { get; }
        private IHttpContextAccessor ContextAccessor { get; }
        private IServiceProvider ServiceProvider { get;  }
        private CVWebLibStandard.EvDebugStandardWrapper FileLogger { get;  }

        /// <summary>
        /// Read inside the base constructor, so an override must not rely on subclass fields set in
        /// the subclass constructor.
        /// </summary>
        protected virtual string LogFileName => "WebServer";

        public int CurrentLogLevel
        {
            // Comes from the file logger itself, not from configuration.
            get => FileLogger.GetLogLevel();
        }
        
        
        public CVManagedLoggerServiceImpl(IHttpContextAccessor context, IConfiguration config, IServiceProvider serviceProvider)
        {
            Config = config;
            ContextAccessor = context;
            ServiceProvider = serviceProvider;

            //logger related code
            var focus = AppConf.getFocus();
            LogUtil.Initialize(LogFileName, focus, true);
            FileLogger = LogUtil.getLogger(LogFileName);
        }

        /// <summary>
        /// Looks up the level configured for the caller scope __lM and falls back to the default
        /// key. The result is true when inputSeverity is at or below that level in enum order.
        /// Severity.None, or a missing or unparsable setting, gives false.
        /// </summary>
        public bool IsLogVerboseEnough(Severity inputSeverity, string __lM = "")
        {
            bool outcome = false;

            if (inputSeverity == Severity.None)
                outcome = false;
            else
            {
                outcome = Enum.TryParse(Config[String.Format(ConfigurationKey.Logging.LogLevel.Scope, __lM)],
                    out Severity logConfiguration);

                //if doesnt not exist, try to find one in the default section
                if (!outcome)
                    outcome = Enum.TryParse(
                        Config[String.Format(ConfigurationKey.Logging.LogLevel.Default)], out logConfiguration);

                if (outcome)
                    outcome = inputSeverity <= logConfiguration;
            }

            return outcome;
        }

        /// <summary>
        /// __lM and __lN are filled from the call site. When an argument list fits both this
        /// overload and the one taking string conditionalData, the priority attribute selects this
        /// one, so a third string argument binds to __lM.
        /// </summary>
        [OverloadResolutionPriority(1)]
        public void Write(Severity severity, string message, [CallerMemberName] string __lM = "",
            [CallerLineNumber] int __lN = 0)
        {
            if (severity == Severity.None)
            {
                return;
            }            

            if (Debugger.IsAttached || (bool.TryParse(Config[ConfigurationKey.Logging.Trace], out bool enableConsoleLogging) && enableConsoleLogging == true))
            {
                // The line holds a 4-digit hex thread id, the padded severity, the HTTP method
                // (dashes outside a request), the path, the caller member and the message.
                Trace.WriteLine(
                    $"{Thread.CurrentThread.ManagedThreadId:x4} {severity.ToString().PadRight(7)} {(ContextAccessor.HttpContext?.Request?.Method ?? "--------").PadRight(8)} {ContextAccessor.HttpContext?.Request?.Path ?? "//"} {__lM} : {message}");
            }

            // Maps Trace to 10, Verbose to 5, Info to 3 and Flow to 2; Warning, Error and Fatal
            // map to 1, and any other value to 20.
            int desiredLogLevel = 5;
            switch (severity)
            {
                case Severity.Trace     : desiredLogLevel = 10; break;
                case Severity.Verbose   : desiredLogLevel = 5; break;
                case Severity.Info      : desiredLogLevel = 3; break;
                case Severity.Flow      : desiredLogLevel = 2; break;
                case Severity.Warning   : desiredLogLevel = 1; break;
                case Severity.Error     : desiredLogLevel = 1; break;
                case Severity.Fatal     : desiredLogLevel = 1; break;
                default: desiredLogLevel = 20; break;
            }

            FileLogger.DebugLvl(__lM, desiredLogLevel, (ulong)Thread.CurrentThread.ManagedThreadId, CVAsyncConsts.LoggerRequestId.Value, message);
        }

        public void DebugLvl(string function, int DebugLvl, object xmlObj)
        {
            // CSMessageBase objects are turned into text by the XML helper resolved from the
            // service provider; other objects use ToString, and null stays null.
            string text = xmlObj is CSMessageBase message
                ? ServiceProvider.GetService<IXMLMessageHelperService>().ConvertToLoggableString(message, function)
                : xmlObj?.ToString();
            FileLogger.DebugLvl(function, DebugLvl, (ulong)Thread.CurrentThread.ManagedThreadId, CVAsyncConsts.LoggerRequestId.Value, text);
        }

        public void DebugLvl(string function, int DebugLvl, string umessage, params object[] argList)
        {
            // The current thread id is used as the job id.
            this.DebugLvl(function, DebugLvl, (ulong)Thread.CurrentThread.ManagedThreadId, umessage, argList);
        }

        public void DebugLvl(string function, int DebugLvl, ulong JobId, string umessage, params object[] argList)
        {
            // string.Format runs only when arguments are given, so a message with braces but no
            // arguments is written unchanged.
            FileLogger.DebugLvl(function, DebugLvl, JobId, CVAsyncConsts.LoggerRequestId.Value,
                argList == null || argList.Length == 0 ? umessage : string.Format(umessage, argList));
        }

        public void Write(Severity severity, Exception x, [CallerMemberName] string __lM = "",
            [CallerLineNumber] int __lN = 0)
        {
            StringBuilder sb = new StringBuilder();
            // Keeps only the first line of each stack trace and one level of inner exception; a
            // null stack is shown as placeholder text.
            sb.Append
            (
                $"exception : source {x.Source}, message : {x.Message}, {string.Concat(x.StackTrace?.TakeWhile(e => e != '\n') ?? "[stack is unavailable]")}. " +
                $"inner exception : {(x.InnerException != null ? $"source {x.InnerException.Source}, message : {x.InnerException.Message}, {string.Concat(x.InnerException.StackTrace?.TakeWhile(e => e != '\n') ?? "[stack is unavailable]")}" : "none")}"
            );
            Write(severity, sb.ToString(), __lM, __lN);
        }

        /// <summary>
        /// Whenever the data is non-null, appends it encoded by the XML helper, with newlines
        /// removed and wrapped in "-[...]".
        /// </summary>
        public void Write(Severity severity, string message, ProcessingInfoBase conditionalData, [CallerMemberName] string __lM = "",
            [CallerLineNumber] int __lN = 0)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(message);

            bool success = Enum.TryParse(Config[String.Format(ConfigurationKey.Logging.LogLevel.Scope, __lM)],
                out Severity logConfiguration);

            //if doesnt not exist, try to find one in the default section
            if (!success)
                success = Enum.TryParse(
                    Config[String.Format(ConfigurationKey.Logging.LogLevel.Default)], out logConfiguration);

            //default to flow level
            if (!success)
                logConfiguration = Severity.Flow;

            if (conditionalData != null)
            {
                new XmlManagedMsg.XMLEncoder().SetNoIndent();
                var xmlHelper = ServiceProvider.GetService<IXMLMessageHelperService>();
                sb.Append("-[" + xmlHelper.ConvertToLoggableString(conditionalData).Replace("\n", "").Trim() + "]");               
            }

            Write(severity, sb.ToString(), __lM, __lN);
        }

        /// <summary>
        /// Uses the level configured for the caller, else the default, else Flow. The data is
        /// appended only when that level is Verbose or higher in enum order.
        /// </summary>
        public void Write(Severity severity, string message, string conditionalData, [CallerMemberName] string __lM = "",
            [CallerLineNumber] int __lN = 0)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(message);

            bool success = Enum.TryParse(Config[String.Format(ConfigurationKey.Logging.LogLevel.Scope, __lM)],
                out Severity logConfiguration);

            //if doesnt not exist, try to find one in the default section
            if (!success)
                success = Enum.TryParse(
                    Config[String.Format(ConfigurationKey.Logging.LogLevel.Default)], out logConfiguration);

            //default to flow level
            if (!success)
                logConfiguration = Severity.Flow;

            //if info or lower than info (anything that level verbose equal or higher, then use the XML encoder, otherwise do nothing
            //(for message only printed at verbose level, then dont bother with the data encoding
            if (logConfiguration >= Severity.Verbose)
                sb.Append(conditionalData);

            Write(severity, sb.ToString(), __lM, __lN);
        }
    }

    /// <summary>
    /// Values 1, 5, 10 and 20 match the levels Write assigns to Error, Verbose, Trace and
    /// unrecognised severities.
    /// </summary>
    [Obsolete]
    public class LogLevel
    {
        public const int LOG_ERROR = 1;
        public const int LOG_INFO = 2;
        public const int LOG_TRACING = 3;
        public const int LOG_DETAILS = 4;
        public const int LOG_VERBOSE = 5;
        public const int LOG_DIAGNOSE = 10;
        public const int LOG_WCF_DIAGNOSTIC = 20;
        public const int LOG_DISABLE = 0;
    }
}
