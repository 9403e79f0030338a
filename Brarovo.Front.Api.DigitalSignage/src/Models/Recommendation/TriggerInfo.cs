using System;

namespace Brarovo.Front.Api.DigitalSignage.Models.Recommendation
{
    /// <summary>
    /// Trigger details for display, readable everywhere but settable only from inside this
    /// assembly.
    /// </summary>
    public class TriggerInfo
    {
        public Guid Id { get; internal set; }
        public string Name { get; internal set; }

        public string Slogan { get; internal set; }

        public string ImageUrl { get; internal set; }

        public string ProductName { get; internal set; }
    }
}
