/*
 * SetDate request carrying a Date and Time, including seconds. It can be built from the local
 * clock, from a given DateTime, or from a tuple of six integers. All three constructors copy field
 * by field with no range checks.
 */
using System;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    [Serializable]
    [XmlRoot("TD10Request")]
    public class Td10SetDateRequest : Td10Request
    {
        [XmlElement("Date")]
        public Date Date { get; set; }

        [XmlElement("Time")]
        public Time Time { get; set; }

        /// <summary>
        /// This is also the parameterless constructor XmlSerializer uses, so deserializing reads
        /// DateTime.Now before the parsed elements replace it.
        /// </summary>
        public Td10SetDateRequest() : base(EnumTd10Command.SetDate)
        {
            DateTime dt = DateTime.Now;

            this.Date = new Date()
            {
                Day = dt.Day,
                Month = dt.Month,
                Year = dt.Year
            };
            this.Time = new Time()
            {
                Hour = dt.Hour,
                Minute = dt.Minute,
                Second = dt.Second
            };
        }

        /// <summary>
        /// DateTime.Kind is ignored and milliseconds are dropped, so 12:30:45.900 is sent as
        /// 12:30:45.
        /// </summary>
        public Td10SetDateRequest(DateTime dt) : base(EnumTd10Command.SetDate)
        {
            this.Date = new Date()
            {
                Day = dt.Day,
                Month = dt.Month,
                Year = dt.Year
            };
            this.Time = new Time()
            {
                Hour = dt.Hour,
                Minute = dt.Minute,
                Second = dt.Second
            };
        }

        /// <summary>
        /// Values pass through unchecked; a month of 13 is sent as given.
        /// </summary>
        public Td10SetDateRequest((int year, int month, int day, int hour, int minute, int second) dt) : base(EnumTd10Command.SetDate)
        {
            this.Date = new Date()
            {
                Day = dt.day,
                Month = dt.month,
                Year = dt.year
            };
            this.Time = new Time()
            {
                Hour = dt.hour,
                Minute = dt.minute,
                Second = dt.second
            };
        }
    }
}
