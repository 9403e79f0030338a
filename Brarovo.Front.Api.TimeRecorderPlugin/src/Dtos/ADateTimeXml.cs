/*
 * Base for date-time elements that split one moment into a nested Date (year, month, day) and Time
 * (hour, minute, optional second) for XML and JSON. Subclasses only choose the element name. The
 * constructor fills both parts from a DateTime, and GetDateTime rebuilds one.
 */
using Newtonsoft.Json;
using System;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    public abstract class ADateTimeXml
    {
        [XmlElement("Date")]
        [JsonProperty("date")]
        public Date Date { get; set; }

        [XmlElement("Time")]
        [JsonProperty("time")]
        public Time Time { get; set; }

        protected ADateTimeXml()
        { }

        /// <summary>
        /// Seconds are not copied, so Time.Second stays null and is left out when serialized. A
        /// null argument leaves Date and Time null.
        /// </summary>
        protected ADateTimeXml(DateTime? dateTime = default)
        {
            if (dateTime.HasValue)
            {
                this.Date = new Date
                {
                    Year = dateTime.Value.Year,
                    Month = dateTime.Value.Month,
                    Day = dateTime.Value.Day
                };
                this.Time = new Time
                {
                    Hour = dateTime.Value.Hour,
                    Minute = dateTime.Value.Minute
                };
            }
        }

        public virtual DateTime? GetDateTime()
        {
            DateTime? result = null;
            // A missing Date, a year of 2000, or a zero month or day yields null. Missing Time
            // parts count as 0. Out-of-range values such as month 13 make the DateTime constructor
            // throw.
            if (this.Date != null && this.Date.Year != 2000 && this.Date.Month != 0 && this.Date.Day != 0)
            {
                result = new DateTime(
                    this.Date.Year,
                    this.Date.Month,
                    this.Date.Day,
                    this.Time?.Hour ?? 0,
                    this.Time?.Minute ?? 0,
                    this.Time?.Second ?? 0);
            }

            return result;
        }
    }
}
