/*
 * Keeps one process-wide MemoryCache behind IApplicationCacheService, together with a shared set
 * of cache key strings. Callers fill in a key template from CacheKey, store the value with Set
 * using an absolute expiry counted in seconds from now, and read it back with TryGet. The cache is
 * static, so every instance of the service reads and writes the same entries, and entries outlive
 * any one instance.
 */
using System;
using Microsoft.Extensions.Caching.Memory;

namespace GALLANIX.WebServer.Services
{
    /// <summary>
    /// Key names and composite-format templates meant for string.Format. For example,
    /// "geo-address:{0}-{1}" with 5 and 7 becomes "geo-address:5-7". Only the first two members are
    /// get-only. The rest are public fields, and the service hands out one static instance through
    /// CacheKey, so assigning one changes that key for every caller.
    /// </summary>
    public class ApplicationCacheKey
    {
        public string APP_CACHEKEY_COORDS { get { return "geo-coords:{0}"; } }
        public string APP_CACHEKEY_ADDRESS { get { return "geo-address:{0}-{1}"; } }
        public string APP_CACHEKEY_INDEXERVER_ID = "edgeindexserverid_{0}";
        public string APP_CACHEKEY_INDEXSERVER_URL = "edgeindexserverurl_{0}";
        public string APP_CACHEKEY_API_HANDLING_LIST = "apistohandle_list";
        public string APP_CACHEKEY_MASTER_WEBSERVER_URL = "master_webserver_url";
        public string APP_CACHEKEY_COMMSERV_CONN_STRING = "commserv_conn_string";
        public string APP_CACHEKEY_DM2DB_CONN_STRING = "dm2db_conn_string";
        public string APP_CACHEKEY_CVCLOUDDB_CONN_STRING = "cvclouddb_conn_string";
        public string APP_CACHEKEY_LGDB_CONN_STRING = "lgdb_conn_string";
        public string APP_CACHEKEY_INVALID_TOKEN = "qsdk_invalid_token_{0}";
        public string APP_ADMIN_EMAIL = "app_admin_email";
        public string APP_ADMIN_USERID = "app_admin_userId";
        public string FULLNAME_FOR_USER = "FULLNAME_FOR_USER_{0}";
        public string EDGE_DRIVE_ROOT_GUID = "EdgeDriveRootGuid_{0}";
        public string USER_LOOKUP_RESPONSE_FOR_USERGUID_WITH_PROP_LEVEL = "UserLookUpResponse_UserGuid_{0}_Proplevel_{1}";
        public string APP_CACHEKEY_CONSOLETYPE = @"consoletype_for_sessionid_{0}";
        public string APP_CACHEKEY_HELPPAGE = "webserver_helppage";
        public string APP_CACHEKEY_ISMSP = "company_filter_msp";
        public string APP_CACHEKEY_SERVER_PLAN_TEMPLATE = "server_plan_template";
        public string APP_CACHEKEY_ENTITYTYPENAMEMAP = "entity_type_name_map";
        public string APP_CACHEKEY_SINGLE_SESSION_PER_USER = "SingleSessionPerUser_for_userId_{0}";
    }

    // A service that uses in-process memory for cache
    public class ApplicationCacheServiceImpl : IApplicationCacheService
    {
        private static ApplicationCacheKey _cacheKeys = new ApplicationCacheKey();
        public ApplicationCacheServiceImpl() {}
        /// <summary>
        /// EDGEDRIVE is 1200 seconds. PERMANENT, like the default liveLength of Int32.MaxValue
        /// seconds, puts expiry about 68 years ahead.
        /// </summary>
        public const int PERMANENT = Int32.MaxValue;
        public const int EDGEDRIVE = 1200; // 20 Minutes
        /// <summary>
        /// ExpirationScanFrequency sets the minimum time between scans for expired entries, here
        /// one minute.
        /// </summary>
        private static MemoryCache Cache { get; } = new MemoryCache(new
            MemoryCacheOptions
        {
            ExpirationScanFrequency = TimeSpan.FromMinutes(1)
        });

        public bool TryGet<T>(string key, out T value)
        {
            // A missing key, or a value stored under a different type, gives false and default(T).
            return Cache.TryGetValue(key, out value);
        }
        public void Set<T>(string key, T value, int liveLength = Int32.MaxValue)
        {
            // Expiry is absolute, not sliding, so reads do not extend it. Example: a liveLength of
            // 1200 keeps the entry until 20 minutes after this call.
            Cache.Set(key, value, DateTimeOffset.UtcNow.AddSeconds(liveLength));
        }
        public void Set<T>(string key, T value, ApplicationCacheEvictionRule rule)
        {
           // The rule's numeric value is taken as a number of seconds.
           Cache.Set(key, value, DateTimeOffset.UtcNow.AddSeconds((int)rule));
        }
        public ApplicationCacheKey CacheKey{
            get{
                return _cacheKeys;
            }
        } 
    }
}
