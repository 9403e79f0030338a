using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.CourierTimeReturn.Common
{
    /// <summary>
    /// Кэш значений функции по ключу (не потокобезопасный).
    /// </summary>
    internal sealed class Cache<TKey, TValue>
    {
        private readonly Func<TKey, TValue> func;
        private readonly Dictionary<TKey, TValue> values = new Dictionary<TKey, TValue>();

        /// <summary>
        /// Создаёт кэш для функции <paramref name="func"/>.
        /// </summary>
        public Cache(Func<TKey, TValue> func)
        {
            this.func = func;
        }

        /// <summary>
        /// Значение для ключа; функция вызывается один раз на ключ.
        /// </summary>
        public TValue this[TKey key]
        {
            get
            {
                TValue value;
                if (!values.TryGetValue(key, out value))
                {
                    value = func(key);
                    values[key] = value;
                }
                return value;
            }
        }
    }
}
