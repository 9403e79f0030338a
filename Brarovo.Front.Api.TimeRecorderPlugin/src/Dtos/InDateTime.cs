/*
 * Names the inherited Date/Time pair In. XmlSerializer uses the parameterless constructor; the
 * other one fills the pair from a DateTime.
 */
using Newtonsoft.Json;
using System;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    [XmlRoot("In")]
    public class InDateTime : ADateTimeXml
    {
        public InDateTime() : base()
        {
        }

        public InDateTime(DateTime? dateTime = default) : base(dateTime)
        {
        }
    }
}
