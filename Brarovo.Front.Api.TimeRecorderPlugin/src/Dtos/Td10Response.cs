/*
 * Adds a nullable Error code. A missing Error element leaves null, which GetErrorResult treats as
 * code 10000. ErrorMessage is never serialized.
 */
using System;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    [Serializable]
    [XmlRoot("TD10Response")]
    public class Td10Response : Td10Request
    {
        [XmlElement("Error")]
        public int? Error { get; set; }

        [XmlIgnore]
        public string ErrorMessage { get; set; }
    }
}
