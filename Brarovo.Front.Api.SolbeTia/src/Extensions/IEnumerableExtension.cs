/*
 * Emptiness checks for any sequence that also accept null.
 */
using System.Linq;
using System.Collections.Generic;

namespace Brarovo.Front.Api.SolbeTia.Extensions
{
    public static class IEnumerableExtension
    {
        public static bool IsAny<T>(this IEnumerable<T> collection)
        {
            // For null, ?. yields null and null == true is false, so null counts as empty;
            // otherwise Any may begin enumerating the sequence.
            return collection?.Any() == true;
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> collection)
        {
            return !collection.IsAny();
        }
    }
}
