/*
 * Same as InDateTime but serialized as Out, and used for the Out part of a stamp.
 */
using Newtonsoft.Json;
using System;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    [XmlRoot("Out")]
    public class OutDateTime : ADateTimeXml
    {
        public OutDateTime() : base()
        {
        }

        public OutDateTime(DateTime? dateTime = default) : base(dateTime)
        {
        }
    }
}
