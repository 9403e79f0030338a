/*
 * Walks an exception's InnerException chain to its deepest exception: A wrapping B wrapping C
 * returns C, an exception with no inner one returns itself, and null returns null.
 */
using System;

namespace Brarovo.Front.Api.Plugins.Common.Extensions
{
    public static class ExceptionExtensions
    {
        public static Exception GetInnerException(this Exception ex)
        {
            if (ex == null)
            {
                return ex;
            }

            var current = ex;
            while (current.InnerException != null)
            {
                current = current.InnerException;
            }

            return current;
        }
    }
}
