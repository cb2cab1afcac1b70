using System;
using System.Collections.Generic;

namespace vallanor.collect.plugins.core.Cache
{
    /// <summary>
    /// 缓存策略
    /// </summary>
    public interface ICacheStrategy
    {
        bool KeyExists(string key);
        long Count();
        bool Set(string key, object value);
        bool Set(string key, object value, TimeSpan? expiry);
        T Get<T>(string key);
        IEnumerable<T> Get<T>(IEnumerable<string> keys);
        IEnumerable<T> GetByPattern<T>(string pattern);
        bool Remove(string key);
        int Remove(IEnumerable<string> keys);
        int RemoveByPattern(string pattern);
    }
}
