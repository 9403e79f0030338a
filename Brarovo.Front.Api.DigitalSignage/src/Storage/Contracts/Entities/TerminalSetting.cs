/*
 * Carries one settings record: an id, a numeric revision and an untyped data payload.
 */
using System;

namespace Brarovo.Front.Api.DigitalSignage.Storage.Contracts.Entities
{
    public sealed class TerminalSetting
    {
        public Guid Id { get; set; }

        public long Revision { get; set; }

        public object? Data { get; set; }
    }
}
