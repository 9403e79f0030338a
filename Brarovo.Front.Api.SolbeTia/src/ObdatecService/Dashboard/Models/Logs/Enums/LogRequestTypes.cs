/*
 * Bit flags naming which log sources a request asks for.
 */
using System;

namespace ObdatecService.Dashboard.Models.Logs.Enums
{
    /// <summary>
    /// Values are distinct powers of two, so sources combine, e.g. Plugin | Api = 5.
    /// </summary>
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
