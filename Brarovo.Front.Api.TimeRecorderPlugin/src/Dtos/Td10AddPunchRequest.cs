/*
 * Builds an AddPunch request holding one StampIndex. Both value constructors turn the card id into
 * text and set No to -1000, so the No attribute is left out.
 */
using System;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    [XmlRoot("TD10Request")]
    public class Td10AddPunchRequest : Td10Request
    {
        [XmlElement("Stamp")]
        public StampIndex Stamp;

        public Td10AddPunchRequest()
            : base(EnumTd10Command.AddPunch)
        { }

        /// <summary>
        /// In and Out objects are always created. A null date therefore yields an In or Out holding
        /// no Date or Time, rather than no element at all.
        /// </summary>
        public Td10AddPunchRequest(
            int cardId,
            EnumStampIndexState state,
            DateTime? inDate,
            DateTime? outDate,
            ulong uniqueId = 0) : this()
        {
            Stamp = new StampIndex
            {
                CardId = $"{cardId}",
                State = state,
                UniqueId = uniqueId,
                In = new InDateTime(inDate),
                Out = new OutDateTime(outDate),
                No = -1000
            };
        }

        /// <summary>
        /// Null dates skip the In or Out element entirely, and a null uniqueId becomes 0.
        /// </summary>
        public Td10AddPunchRequest(
            int cardId, EnumStampIndexState state,
            DateTime? inDate, DateTime? outDate,
            int? uniqueId = null) : this()
        {
            Stamp = new StampIndex
            {
                CardId = $"{cardId}",
                State = state,
                UniqueId = (ulong)(uniqueId ?? 0),
                In = inDate != null ? new InDateTime(inDate) : null,
                Out = outDate != null ? new OutDateTime(outDate) : null,
                No = -1000
            };
        }
    }
}
