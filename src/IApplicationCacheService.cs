/*
 * Typed key-value cache: TryGet returns whether a value was found; Set takes an int lifetime or an
 * eviction rule.
 */
using GALLANIX.WebServer.Services;

namespace GALLANIX.WebServer.Services
{
    public interface IApplicationCacheService
    {
        ApplicationCacheKey CacheKey { get; }
        bool TryGet<T>(string key, out T value);
        void Set<T>(string key, T value, int liveLength);
        void Set<T>(string key, T value, ApplicationCacheEvictionRule rule);
    }
}
