/*
 * Wraps a one-argument function in a delegate that reads every key through the indexer of a cache
 * object, which is built once per Memoize call around that function and kept by the closure; the
 * threadSafe flag chooses ThreadSafeCache or Cache.
 */
using System;

namespace Brarovo.Front.Api.CourierTimeReturn.Common
{
    public static class CacheExtensions
    {
        public static Func<TKey, TValue> Memoize<TKey, TValue>(this Func<TKey, TValue> func, bool threadSafe = false)
        {
            if (threadSafe)
            {
                var cache = new ThreadSafeCache<TKey, TValue>(func);
                return key => cache[key];
            }
            else
            {
                var cache = new Cache<TKey, TValue>(func);
                return key => cache[key];
            }
        }
    }
}
