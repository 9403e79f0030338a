/*
 * One punch record for XML and JSON: card id, state, unique id, In and Out date-times, an optional
 * No attribute and free text. State travels as its EnumMember string through LegacyState. No is
 * emitted only when NoSpecified is true.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.TimeRecorderPlugin.Helpers;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    public class StampIndex
    {
        [XmlElement("CardId")]
        [JsonProperty("cardId")]
        public string CardId { get; set; }

        [XmlIgnore]
        [JsonIgnore]
        public EnumStampIndexState State { get; set; }

        [XmlElement("State")]
        [JsonProperty("state")]
        public string LegacyState
        {
            get => State.GetEnumMemberValue();
            set => State = value.EnumMemberValueToEnum<EnumStampIndexState>();
        }

        [XmlElement("UniqueId")]
        [JsonProperty("uniqueId")]
        public ulong UniqueId { get; set; }

        [XmlElement("In")]
        [JsonProperty("in")]
        public InDateTime In { get; set; }

        [XmlElement("Out")]
        [JsonProperty("out")]
        public OutDateTime Out { get; set; }

        private int? _no;
        [XmlAttribute(AttributeName = "No"), JsonProperty("no")]
        public int No
        {
            // Reading No before any value is set throws InvalidOperationException, because _no is
            // still null.
            get => _no.Value;
            set => _no = value;
        }

        /// <summary>
        /// XmlSerializer's Specified convention reads NoSpecified to decide whether No is written.
        /// The value -1000, which Td10AddPunchRequest sets, suppresses it just like an unset field.
        /// </summary>
        public bool LastUpdatedSpecified => _no != null && _no != -1000;

        [XmlIgnore]
        [JsonIgnore]
        public bool NoSpecified => LastUpdatedSpecified;

        [XmlText]
        public string Text { get; set; }
    }
}
