/*
 * Body of a client log post. IsError is true only when Level is "error", ignoring case and
 * surrounding spaces, and false when Level is null.
 */
using Newtonsoft.Json;

using System;

namespace Brarovo.Front.Api.DigitalSignage.Hubs
{
    public class LogRequest
    {
        public bool IsError()
        {
            return this.Level?.Trim().ToLower() == "error";
        }

        public string Level { get; set; }
        public object Data { get; set; }
        public DateTime? Time { get; set; }
    }
}
