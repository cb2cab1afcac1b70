/*
 * Wraps the process-wide MemoryCache in a string-keyed cache that can set, read, count and remove
 * entries, including by wildcard key pattern. Every public operation first rejects empty keys or
 * patterns, then runs under a reader/writer lock: lookups share a read lock and changes take the
 * write lock. Entries expire at an absolute time, 30 minutes after they are set unless the caller
 * gives another span. Pattern operations turn a glob such as "1:user:*" into a regular expression
 * and test it against every key in the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Text.RegularExpressions;
using System.Threading;
using vallanor.collect.plugins.core.Helper;

namespace vallanor.collect.plugins.core.Cache
{
    /// <summary>
    ///     基于 System.Runtime.Caching 的内存缓存实现
    /// </summary>
    public class MemoryCacheStrategy : ICacheStrategy, IDisposable
    {
        /// <summary>
        /// Lets many readers run at once while Set and Remove calls run alone; calls made after
        /// Dispose throw ObjectDisposedException from this lock.
        /// </summary>
        private readonly ReaderWriterLockSlim _memoryCacheLock = new ReaderWriterLockSlim();

        /// <summary>
        /// MemoryCache.Default is one store per process, so every instance of this class shares its
        /// entries, but each instance has its own lock and serializes only its own calls.
        /// </summary>
        private readonly ObjectCache _objectCache = MemoryCache.Default;

        /// <summary>
        ///     缓存项默认过期时间
        /// </summary>
        private TimeSpan _expiry = TimeSpan.FromMinutes(30);

        #region 构造函数

        public MemoryCacheStrategy()
        {
        }

        #endregion

        #region ICacheStrategy 成员

        /// <summary>
        ///     检查缓存项是否存在
        /// </summary>
        /// <param name="key">缓存项键</param>
        /// <returns>是否存在</returns>
        public bool KeyExists(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            _memoryCacheLock.EnterReadLock();
            try
            {
                return _objectCache.Contains(key);
            }
            finally
            {
                _memoryCacheLock.ExitReadLock();
            }
        }

        /// <summary>
        ///     统计缓存项数量
        /// </summary>
        /// <returns>缓存项数量</returns>
        public long Count()
        {
            _memoryCacheLock.EnterReadLock();
            try
            {
                return _objectCache.GetCount();
            }
            finally
            {
                _memoryCacheLock.ExitReadLock();
            }
        }

        /// <summary>
        ///     添加或覆盖缓存项
        /// </summary>
        /// <param name="key">缓存项键</param>
        /// <param name="value">缓存项值</param>
        /// <returns>操作是否成功</returns>
        public bool Set(string key, object value)
        {
            return Set(key, value, null);
        }

        /// <summary>
        ///     添加或覆盖缓存项
        /// </summary>
        /// <param name="key">缓存项键</param>
        /// <param name="value">缓存项值</param>
        /// <param name="expiry">有效期</param>
        /// <returns>操作是否成功</returns>
        public bool Set(string key, object value, TimeSpan? expiry)
        {
            // A null value is refused before the lock is taken, and the method returns false
            // instead of writing anything.
            if (string.IsNullOrEmpty(key) || value == null) return false;
            _memoryCacheLock.EnterWriteLock();
            try
            {
                // The expiry is absolute, not sliding, so reading an entry does not extend it: an
                // expiry of 5 minutes removes the entry 5 minutes after Set, and a null expiry
                // falls back to 30 minutes.
                var cacheItemPolicy = new CacheItemPolicy
                {
                    Priority = CacheItemPriority.Default,
                    AbsoluteExpiration = expiry.HasValue ? DateTime.Now.Add(expiry.Value) : DateTime.Now.Add(_expiry)
                };
                _objectCache.Set(key, value, cacheItemPolicy);
                return true;
            }
            finally
            {
                _memoryCacheLock.ExitWriteLock();
            }
        }

        /// <summary>
        ///     获取缓存项
        /// </summary>
        /// <typeparam name="T">类型</typeparam>
        /// <param name="key">缓存项键</param>
        /// <returns>缓存项值</returns>
        public T Get<T>(string key)
        {
            if (string.IsNullOrEmpty(key)) return default(T);
            _memoryCacheLock.EnterReadLock();
            try
            {
                var obj = _objectCache.Get(key);
                if (obj == null) return default(T);
                // A missing key gives default(T), but a stored value of an unrelated type throws
                // InvalidCastException on this cast.
                return (T) obj;
            }
            finally
            {
                _memoryCacheLock.ExitReadLock();
            }
        }

        /// <summary>
        ///     批量获取缓存项
        /// </summary>
        /// <typeparam name="T">缓存项类型</typeparam>
        /// <param name="keys">缓存项键集合</param>
        /// <returns>缓存项内容</returns>
        public IEnumerable<T> Get<T>(IEnumerable<string> keys)
        {
            if (!keys.HasItem()) return new List<T>();
            _memoryCacheLock.EnterReadLock();
            try
            {
                var dict = _objectCache.GetValues(keys);
                if (!dict.HasItem()) return new List<T>();
                // Each value is cast to T, so a single entry of another type makes the whole call
                // throw.
                return dict.Values.ToList().ConvertAll(i => (T) i);
            }
            finally
            {
                _memoryCacheLock.ExitReadLock();
            }
        }

        /// <summary>
        ///     根据缓存项键模式获取项
        /// </summary>
        /// <typeparam name="T">缓存项类型</typeparam>
        /// <param name="pattern">缓存项键模式</param>
        /// <returns>缓存项内容</returns>
        public IEnumerable<T> GetByPattern<T>(string pattern)
        {
            if (string.IsNullOrEmpty(pattern)) return new List<T>();
            _memoryCacheLock.EnterReadLock();
            try
            {
                // This scans the whole cache and tests each key on parallel threads, so its cost
                // grows with the cache size and the results come back in no set order.
                var query = _objectCache.AsParallel().Where(kvp => IsPatternMatch(kvp.Key, pattern))
                    .Select(kvp => kvp.Value)
                    .ToList();
                if (!query.Any()) return new List<T>();
                return query.ConvertAll(i => (T) i);
            }
            finally
            {
                _memoryCacheLock.ExitReadLock();
            }
        }

        /// <summary>
        ///     删除缓存项
        /// </summary>
        /// <param name="key">缓存项键</param>
        /// <returns>操作是否成功</returns>
        public bool Remove(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            _memoryCacheLock.EnterWriteLock();
            try
            {
                // MemoryCache.Remove returns the removed value, so this returns true only when the
                // key was present.
                return _objectCache.Remove(key) != null;
            }
            finally
            {
                _memoryCacheLock.ExitWriteLock();
            }
        }

        /// <summary>
        ///     批量移除缓存
        /// </summary>
        /// <param name="keys">缓存项键集合</param>
        /// <returns>成功移除的数量</returns>
        public int Remove(IEnumerable<string> keys)
        {
            if (keys == null || !keys.HasItem()) return 0;
            _memoryCacheLock.EnterWriteLock();
            try
            {
                var removedCount = 0;
                // Keys that are absent are skipped and not counted, so a repeated key adds to the
                // count at most once.
                foreach (var key in keys)
                    if (_objectCache.Remove(key) != null)
                        removedCount++;

                return removedCount;
            }
            finally
            {
                _memoryCacheLock.ExitWriteLock();
            }
        }

        /// <summary>
        ///     根据模式批量移除缓存
        /// </summary>
        /// <param name="pattern">缓存项键模式</param>
        /// <returns>成功移除的数量</returns>
        public int RemoveByPattern(string pattern)
        {
            if (string.IsNullOrEmpty(pattern)) return 0;
            _memoryCacheLock.EnterWriteLock();
            try
            {
                // This query is deferred, so Any() and then the foreach each run the pattern match
                // over the cache again.
                var keys = _objectCache.AsParallel().Where(kvp => IsPatternMatch(kvp.Key, pattern))
                    .Select(kvp => kvp.Key);

                if (!keys.Any()) return 0;
                var removedCount = 0;
                foreach (var key in keys)
                    if (_objectCache.Remove(key) != null)
                        removedCount++;

                return removedCount;
            }
            finally
            {
                _memoryCacheLock.ExitWriteLock();
            }
        }

        #endregion

        /// <summary>
        ///     获取缓存实例
        /// </summary>
        protected virtual ObjectCache CreateObjectCache()
        {
            return MemoryCache.Default;
        }

        /// <summary>
        ///     例如：用户id为 1的  ---- 1:user:*
        ///     天猫的文章----*:Activity:tmall
        /// </summary>
        /// <param name="key"></param>
        /// <param name="pattern"></param>
        /// <returns></returns>
        private static bool IsPatternMatch(string key, string pattern)
        {
            // Whitespace-only patterns match nothing, and a lone "*" matches every key without
            // building a regex.
            if (string.IsNullOrWhiteSpace(pattern)) return false;
            if (pattern == "*") return true;
            // Each "*" becomes ".*" and each "?" becomes ".", anchored at both ends and
            // case-insensitive. For example "*:Activity:tmall" becomes "^.*:Activity:tmall$" and
            // matches "7:activity:TMALL" but not "7:Activity:tmall:x".
            var rPattern = "^" + pattern.Replace("*", ".*").Replace("?", ".") + "$";
            var reg = new Regex(rPattern, RegexOptions.IgnoreCase);
            return reg.IsMatch(key);
        }

        #region IDisposable 成员

        protected virtual void Dispose(bool disposing)
        {
            // Only the lock is disposed here, because the shared default MemoryCache belongs to
            // the whole process.
            if (disposing) _memoryCacheLock?.Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
