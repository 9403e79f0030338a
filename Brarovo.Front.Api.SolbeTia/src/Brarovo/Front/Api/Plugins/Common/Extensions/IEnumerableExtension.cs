/*
 * Adds null-tolerant emptiness checks to any sequence: a null collection counts as empty.
 */
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.Plugins.Common.Extensions
{
    public static class IEnumerableExtension
    {
        public static bool IsAny<T>(this IEnumerable<T> collection)
        {
            if (collection == null) return false;
            // Any stops at the first element, so a lazy sequence is enumerated at most one step.
            return collection.Any();
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> collection)
        {
            return !collection.IsAny();
        }
    }
}
