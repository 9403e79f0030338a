/*
 * Flag set of log kinds; the powers of two combine, so Plugin|Api is 5.
 */
using System;

namespace Brarovo.Front.Api.SolbeTia.LogSender.Enums
{
    [Flags]
    public enum LogRequestTypes
    {
        None = 0,
        Plugin = 1,
        CashServer = 2,
        Api = 4,
        Error = 8
    }
}
