using System;

namespace vallanor.collect.plugins.core.Cache
{
    /// <summary>
    /// 缓存入口（内存缓存）
    /// </summary>
    public static class CacheManager
    {
        private static readonly ICacheStrategy _cache = new MemoryCacheStrategy();

        public static bool KeyExists(string key) => _cache.KeyExists(key);

        public static T Get<T>(string key) => _cache.Get<T>(key);

        public static bool Set(string key, object value, TimeSpan expiry) => _cache.Set(key, value, expiry);

        public static bool Remove(string key) => _cache.Remove(key);
    }
}
