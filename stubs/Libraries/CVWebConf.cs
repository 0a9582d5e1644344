// Stand-in for parts of the maker's web library (CVWebLibStandard): a process-wide cache and the
// registry and password helpers of its configuration class.
using System;
using System.Collections.Concurrent;
using System.Text;

namespace CVWebLibStandard
{
    public static class CVWebConf
    {
        /// <summary>
        /// A value of the registry key Galaxy\&lt;instance&gt;\&lt;section&gt; (instance null: this
        /// process's), or null when it is missing.
        /// </summary>
        public static string readRegistry(string instance, string section, string name)
        {
            using (var key = CvDotNetCoreStub.CvRegistry.OpenKey($"Galaxy\\{instance ?? AppConf.getFocus()}\\{section}"))
                return key?.GetValue(name, null) as string;
        }

        /// <summary>
        /// Decrypts a stored password; text that is not in the encrypted form comes back empty.
        /// </summary>
        public static string GetDecryptedPassword(string encrypted)
        {
            var output = new StringBuilder(1024);
            int size = output.Capacity;
            return AppMgrCppSharp.QSDKApiCppSharp.QDecryptPasswordAnsi(encrypted, output, ref size) == 0 ? output.ToString() : string.Empty;
        }
    }
}

namespace CVWebLibStandard.CVWebCache
{
    /// <summary>
    /// Values cached for the life of the process, kept apart by entity.
    /// </summary>
    public static class CacheImpl
    {
        public enum CacheEntity
        {
            Default,
            MongoDbSettings
        }

        static readonly ConcurrentDictionary<(CacheEntity, string), object> entries = new ConcurrentDictionary<(CacheEntity, string), object>();

        public static object Get(string key, CacheEntity entity = CacheEntity.Default) => entries.TryGetValue((entity, key), out var value) ? value : null;

        public static void Add(string key, object value, CacheEntity entity = CacheEntity.Default) => entries[(entity, key)] = value;
    }
}
