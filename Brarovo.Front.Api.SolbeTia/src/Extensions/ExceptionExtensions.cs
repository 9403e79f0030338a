/*
 * Walks an exception's InnerException chain and returns the deepest one, or the exception itself
 * if it has none.
 */
using System;

using Brarovo.Front.Api.Plugins.Common.Logger;

namespace Brarovo.Front.Api.SolbeTia.Extensions
{
    public static class ExceptionExtensions
    {
        public static Exception GetInnerException(this Exception ex)
        {
            var res = ex;

            // ex must not be null, because it is dereferenced on the first check.
            while (res.InnerException != null)
            {
                res = res.InnerException;
            }

            return res;
        }
    }
}
