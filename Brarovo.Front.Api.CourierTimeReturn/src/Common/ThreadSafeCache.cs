using System;
using System.Collections.Concurrent;

namespace Brarovo.Front.Api.CourierTimeReturn.Common
{
    /// <summary>
    /// Потокобезопасный кэш значений функции по ключу.
    /// </summary>
    internal sealed class ThreadSafeCache<TKey, TValue>
    {
        private readonly Func<TKey, TValue> func;
        private readonly ConcurrentDictionary<TKey, Lazy<TValue>> values = new ConcurrentDictionary<TKey, Lazy<TValue>>();

        /// <summary>
        /// Создаёт кэш для функции <paramref name="func"/>.
        /// </summary>
        public ThreadSafeCache(Func<TKey, TValue> func)
        {
            this.func = func;
        }

        /// <summary>
        /// Значение для ключа; функция вызывается один раз на ключ, даже из нескольких потоков.
        /// </summary>
        public TValue this[TKey key]
        {
            get
            {
                // Lazy makes racing threads share one call; a losing Lazy is dropped unread.
                return values.GetOrAdd(key, k => new Lazy<TValue>(() => func(k))).Value;
            }
        }
    }
}
