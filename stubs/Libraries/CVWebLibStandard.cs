// Stand-in for the maker's log library (CVWebLibStandard): named log files whose level and folder
// come from the registry key Galaxy\<focus>\EventManager (values <name>_DEBUGLEVEL and dEVLOGDIR).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;

namespace CVWebLibStandard
{
    public static class AppConf
    {
        /// <summary>
        /// The registry instance the process belongs to: CV_INSTANCE, else Instance001.
        /// </summary>
        public static string getFocus() => Environment.GetEnvironmentVariable("CV_INSTANCE") ?? "Instance001";
    }

    public static class LogUtil
    {
        static readonly ConcurrentDictionary<string, EvDebugStandardWrapper> loggers = new ConcurrentDictionary<string, EvDebugStandardWrapper>();

        public static void Initialize(string name, string focus, bool reload)
        {
            var logger = new EvDebugStandardWrapper(name, focus);
            if (reload)
                loggers[name] = logger;
            else
                loggers.TryAdd(name, logger);
        }

        public static EvDebugStandardWrapper getLogger(string name) => loggers.TryGetValue(name, out var logger) ? logger : null;
    }

    public class EvDebugStandardWrapper
    {
        readonly object fileLock = new object();
        readonly int level;

        public string FilePath { get; }

        public EvDebugStandardWrapper(string name, string focus)
        {
            using (var key = CvDotNetCoreStub.CvRegistry.OpenKey($"Galaxy\\{focus}\\EventManager"))
            {
                if (!int.TryParse(key?.GetValue(name + "_DEBUGLEVEL", null) as string, out level))
                    level = 1;
                string folder = key?.GetValue("dEVLOGDIR", null) as string;
                FilePath = Path.Combine(string.IsNullOrEmpty(folder) ? Path.GetTempPath() : folder, name + ".log");
            }
        }

        public int GetLogLevel() => level;

        /// <summary>
        /// Appends one line when the message's level is within the configured level.
        /// </summary>
        public void DebugLvl(string function, int debugLevel, ulong jobId, string requestId, string message)
        {
            if (debugLevel > level)
                return;
            string line = $"{Environment.ProcessId,-6} {Environment.CurrentManagedThreadId:x4} {DateTime.Now:MM/dd HH:mm:ss} {jobId} {requestId ?? "-"} {function}() - {message}";
            lock (fileLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.AppendAllText(FilePath, line + Environment.NewLine);
            }
        }
    }
}
