using System;

namespace vallanor.collect.plugins.core.Helper
{
    /// <summary>
    /// 单例基类（延迟创建、线程安全，允许非公有构造函数）
    /// </summary>
    public abstract class BaseSingleton<T> where T : class
    {
        private static readonly Lazy<T> _instance = new Lazy<T>(() => (T)Activator.CreateInstance(typeof(T), true));

        public static T Instance => _instance.Value;
    }
}
