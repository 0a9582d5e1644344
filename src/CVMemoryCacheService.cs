using System;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Structure for holding registry configuration key mappings
    /// </summary>
    public struct ConfigurationKey
    {
        /// <summary>
        /// Webconsole instance name key
        /// </summary>
        public static string Instance { get { return "WebConsole:instance"; } }

        /// <summary>
        /// physical node name key
        /// </summary>
        public static string PhysicalNodeName { get { return "sPhysicalNodeName"; } }

        /// <summary>
        /// plat type key
        /// </summary>
        public static string PlatType { get { return "Base:nPLATTYPE"; } }

        /// <summary>
        /// commserve name key
        /// </summary>
        public static string CommserveClientName { get { return "CommServe:sCSCLIENTNAME"; } }

        /// <summary>
        /// IIS hostname key
        /// </summary>
        public static string IISInternalHostname { get { return "Session:sIISInternalHostname"; } }

        /// <summary>
        /// DM2 Website port key
        /// </summary>
        public static string DM2WebsitePort { get { return "Session:nDM2WEBSITEPORT"; } }

        /// <summary>
        /// Galaxy Home Directory
        /// </summary>
        public static string GalaxyHomeDir { get { return "Base:dGALAXYHOME"; } }

        /// <summary>
        /// Authorization related configuration
        /// </summary>
        public struct Authorization
        {
            /// <summary>
            /// Session Timeout key
            /// </summary>
            public static string Timeout { get { return "WebConsole:SessionTimeout"; } }

            /// <summary>
            /// Session cleanup timeout key
            /// </summary>
            public static string SessionCleanupTimeout { get { return "DM2WebSearchServer:nSessionCleanupTimeout"; } }

            /// <summary>
            /// Session SyncUp Batch size key
            /// </summary>
            public static string SyncUpBatchSize { get { return "DM2WebSearchServer:nSyncupBatchSize"; } }
        }

        /// <summary>
        /// OpenTracing related configuration
        /// </summary>
        public struct OpenTracing
        {
            /// <summary>
            /// OpenTracing Collector endpoint key
            /// </summary>
            public static string OpenTracingCollecterURL { get { return "CommServe:openTracingCollectorEndpoint"; } }
        }

        /// <summary>
        /// Logging related configuration
        /// </summary>
        public struct Logging
        {
            /// <summary>
            /// Trace Configuration key
            /// </summary>
            public static string Trace { get { return "EventManager:WEBSERVER_TRACE"; } }

            /// <summary>
            /// Raw Request Body Log key
            /// </summary>
            public static string LogRawRequestBody { get { return "Session:bLogRawRequest"; } }

            /// <summary>
            /// Log Request Response in Separate Files key
            /// </summary>
            public static string LogRequestResponseSeparately { get { return "Session:nLogRequestsInFile"; } }

            /// <summary>
            /// Log Level related configuration keys
            /// </summary>
            public struct LogLevel
            {
                /// <summary>
                /// Default Log Level key
                /// </summary>
                public static string Default { get { return $"EventManager:WEBSERVER_DEBUGLEVEL"; } }

                /// <summary>
                /// Scoped Log Level key
                /// </summary>
                public static string Scope { get { return $"EventManager:WEBSERVER_DEBUGLEVEL_{{0}}"; } }
            }
        }

        /// <summary>
        /// Plan operation execution flow related keys
        /// </summary>
        public struct PlanOperations
        {
            /// <summary>
            /// plan execution flow details key
            /// </summary>
            public static string ParallelExec_Details { get { return "DM2WebSearchServer:PlanOp.Parallel_Details}"; } }

            /// <summary>
            /// plan execution flow update key
            /// </summary>
            public static string ParallelExec_Update { get { return "DM2WebSearchServer:PlanOp.Parallel_Update}"; } }

            /// <summary>
            /// plan execution flow key
            /// </summary>
            public static string ParallelExec { get { return "DM2WebSearchServer:PlanOp.Parallel"; } }
        }

        /// <summary>
        /// Local cache related keys
        /// </summary>
        public struct LocalCache
        {
            /// <summary>
            /// Restore data files path
            /// </summary>
            public static string RestoreFolderPath { get { return "DM2WebSearchServer:sZCACHEDATAFILESPATH"; } }
        }

        /// <summary>
        /// Addresses of the outside geolocation services
        /// </summary>
        public struct GeoLocation
        {
            public static string SkyhookUrl { get { return "GeoLocation:sSkyhookURL"; } }
            public static string MaxMindUrl { get { return "GeoLocation:sMaxMindURL"; } }
            public static string FreeGeoUrl { get { return "GeoLocation:sFreeGeoURL"; } }
            public static string ReverseGeoUrl { get { return "GeoLocation:sReverseGeoURL"; } }
        }

        /// <summary>
        /// Registry values needed for DB connections
        /// </summary>
        public struct Database
        {
            /// <summary>
            /// Retry Count key
            /// </summary>
            public static string RetryCount { get { return "Database:nRETRYCOUNT"; } }

            /// <summary>
            /// Operation/Command/Query Timeout key
            /// </summary>
            public static string OperationTimeout { get { return "Database:nWEBQUERYTIMEOUT"; } }

            /// <summary>
            /// SQL Auth Type key
            /// </summary>
            public static string SQLAuthType { get { return "Database:nSQLAuthType"; } }

            /// <summary>
            /// DB Instance key (for DM2)
            /// </summary>
            public static string DM2Instance { get { return "Database:sDM2INSTANCE"; } }

            /// <summary>
            /// DB Instance key (for Cloud)
            /// </summary>
            public static string CVCloudInstance { get { return "Database:sCLOUDINSTANCE"; } }

            /// <summary>
            /// Local DB Instance key
            /// </summary>
            public static string Instance { get { return "Database:sINSTANCE"; } }

            /// <summary>
            /// DB instance port
            /// </summary>
            public static string Port { get { return "Database:nPort"; } }

            /// <summary>
            /// DM2 Access key
            /// </summary>
            public static string DM2Access { get { return "Database:pDM2ACCESS"; } }

            /// <summary>
            /// Live Browse DB Access key
            /// </summary>
            public static string LGAccess { get { return "Database:pLGACCESS"; } }

            /// <summary>
            /// Live Browse DB mapped instancekey
            /// </summary>
            public static string LGInstance { get { return "Database:sLGINSTANCE"; } }

            /// <summary>
            /// Portal's port number
            /// </summary>
            public static string CREPortNumber { get { return "Session:nAPACHEPORT"; } }

            /// <summary>
            /// Keys for the connection strings of the DM2 and CommServe databases.
            /// </summary>
            public struct ConnectionString
            {
                /// <summary>
                /// DM2 Connection String Key
                /// </summary>
                public static string DM2 { get { return "Database:sDM2CONNECTIONSTRING"; } }

                /// <summary>
                /// CommServe Database Connection String key
                /// </summary>
                public static string CommServ { get { return "Database:SCONNECTION"; } }
            }
        }
    }

    /// <summary>
    /// Configuration source that hands its instance name to every provider it builds.
    /// </summary>
    public class CVRegistryConfigurationSource : Microsoft.Extensions.Configuration.IConfigurationSource
    {
        /// <summary>
        ///Gets the CommCell instance
        /// </summary>
        protected string Instance { get; }
        /// <summary>
        /// The instance name is used as the registry node for keys that are not already rooted
        /// under Instance or Galaxy.
        /// </summary>
        public CVRegistryConfigurationSource(string instance)
        {
            Instance = instance;
        }

        /// <summary>
        /// Creates a CVConfigurationProvider with the given instance
        /// </summary>
        /// <param name="builder">The builder.</param>
        /// <returns>The CVConfigurationProvider</returns>
        public Microsoft.Extensions.Configuration.IConfigurationProvider Build(Microsoft.Extensions.Configuration.IConfigurationBuilder builder)
        {
            // The builder is not used. Each Build call returns a new provider with its own empty
            // cache.
            return new CVConfigurationProvider(Instance);
        }
    }

    /// <summary>
    /// Configuration provider that reads values from the registry on demand rather than loading
    /// them up front. Looked-up values are kept in memory with a one-minute sliding expiration.
    /// </summary>
    public class CVConfigurationProvider : Microsoft.Extensions.Configuration.ConfigurationProvider
    {
        private const string NODE_GALAXY = "Galaxy";
        /// <summary>
        /// Sentinel passed as the GetValue default to mark a missing value. It must never be
        /// returned to callers, and it is replaced with an empty string before caching.
        /// </summary>
        private const string ABSENT_VALUE = "B89B75EB-88B1-4FBF-B991-E3A42DE037D4";
        private const string NODE_INSTANCE = "Instance";

        /// <summary>
        ///Gets the CommCell instance
        /// </summary>

        protected string Instance { get; }

        /// <summary>
        ///Gets the memory cache instance
        /// </summary>
        protected MemoryCache Cache { get; }

        /// <summary>
        /// Default cache expiration timespan
        /// </summary>
        protected readonly TimeSpan DefaultExpirationTimeSpan = new TimeSpan(0, 1, 0);

        /// <summary>
        /// Creates a CVConfigurationProvider with the given instance
        /// </summary>
        /// <param name="instance">The instance.</param>
        public CVConfigurationProvider(string instance)
        {
            Instance = instance;
            // Expired entries are swept at most once a minute, which matches the sliding
            // expiration used for entries.
            Cache = new MemoryCache(new MemoryCacheOptions() { ExpirationScanFrequency = DefaultExpirationTimeSpan });
        }

        /// <summary>
        /// Sets the specified value with the associated key 
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        public override void Set(string key, string value)
        {
            // The key is normalised the same way as in TryGet, so a value set here is found by a
            // later read of the same key.
            key = BuildRegistryPath(key);
            // Only the in-memory cache is written, not the registry. The value is dropped after
            // one minute without access, and later reads then go back to the registry.
            Cache.Set(key, value, new MemoryCacheEntryOptions() { SlidingExpiration = DefaultExpirationTimeSpan });
        }

        /// <summary>
        /// Trys the get value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public override bool TryGet(string key, out string value)
        {
            // Starts as not found. Only a non-sentinel registry value or cache entry sets it to
            // true.
            bool hasValue = false;
            value = string.Empty;
            key = BuildRegistryPath(key);

            // A cache hit is reported as found, except an entry stored for a missing registry
            // value, which holds the sentinel.
            if (!Cache.TryGetValue(key, out value))
            {
                // Splits at the last backslash into the registry key path and the value name. A
                // key with no backslash gives an empty path and uses the whole key as the value
                // name.
                int index = key.LastIndexOf('\\');
                string regPath = index == -1 ? string.Empty : key.Substring(0, index);
                string regKeyName = index == -1 ? key : key.Substring(index + 1);

                // The key is disposed after the single read, so no registry handle is kept between
                // lookups.
                using (var regKey = CvDotNetCoreStub.CvRegistry.OpenKey(regPath))
                {
                    // The sentinel default lets a missing value be told apart from a value that
                    // exists but is empty. The "as string" cast turns non-string registry data
                    // into null.
                    value = regKey?.GetValue(regKeyName, ABSENT_VALUE) as string;
                    // A null comes from a path that could not be opened or from non-string data.
                    // Both are treated the same as a missing value.
                    if (value == null)
                    {
                        value = ABSENT_VALUE;
                    }

                    // The assignment inside the condition records whether a real value was found.
                    // Only the sentinel counts as absent, so an existing empty string still
                    // returns true.
                    if ((hasValue = string.Compare(value, ABSENT_VALUE) != 0) == false)
                    {
                        value = string.Empty;
                    }
                }

                // Misses are cached too, as the sentinel, so a missing key is not read from the
                // registry again while its entry keeps being accessed within the sliding window.
                Cache.Set(key, hasValue ? value : ABSENT_VALUE, new MemoryCacheEntryOptions() { SlidingExpiration = DefaultExpirationTimeSpan });
            }
            else if ((hasValue = string.Compare(value, ABSENT_VALUE) != 0) == false)
            {
                value = string.Empty;
            }

            return hasValue;
        }

        /// <summary>
        /// Returns the child keys as given by the base provider
        /// </summary>
        /// <param name="earlierKeys">The earlier keys.</param>
        /// <param name="parentPath">The parent path.</param>
        /// <returns></returns>
        public override System.Collections.Generic.IEnumerable<string> GetChildKeys(System.Collections.Generic.IEnumerable<string> earlierKeys, string parentPath)
        {
            // Same behaviour as the base provider. Child keys come only from entries in the base
            // data, not from the registry or the cache.
            return base.GetChildKeys(earlierKeys, parentPath);
        }

        /// <summary>
        /// Maps a configuration key to a registry path. Keys not already under the Instance or
        /// Galaxy node are placed under this provider's instance, and everything ends up under
        /// Galaxy. For example, with Instance "X", "Session:nDM2WEBSITEPORT" becomes
        /// "Galaxy\X\Session\nDM2WEBSITEPORT", and "Instance:Foo" becomes "Galaxy\Instance\Foo".
        /// </summary>
        protected string BuildRegistryPath(string key)
        {
            // This is a prefix test, so any key that merely begins with the text "Instance" or
            // "Galaxy" also skips the instance prefix.
            if (!key.StartsWith(NODE_INSTANCE) && !key.StartsWith(NODE_GALAXY))
            {
                key = Instance + "\\" + key;
            }
            if (!key.StartsWith(NODE_GALAXY))
            {
                key = "Galaxy\\" + key;
            }

            // Colons become backslashes only after the prefixes are added, so a colon inside
            // Instance is converted as well.
            return key.Replace(':', '\\');
        }
    }
}
