/*
 * Builds the XML request that sets an employee on the device. The parameterless constructor fixes
 * the command to SetEmployee. The detailed constructor fills the Employee element from plain
 * values, formats the card id, and sets the lock date to twenty years from the current local date
 * at midnight.
 */
using System;
using System.Xml.Serialization;
using JetBrains.Annotations;
using Brarovo.Front.Api.TimeRecorderPlugin.Helpers;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    [XmlRoot(ElementName = "TD10Request")]
    [PublicAPI]
    public class Td10SetEmployeeRequest : Td10Request
    {
        [XmlElement(ElementName = "Employee")]
        [UsedImplicitly]
        public Employee Employee { get; set; }

        /// <summary>
        /// The base constructor receives EnumTd10Command.SetEmployee. The detailed constructor
        /// chains through here, so both constructors carry the same command.
        /// </summary>
        public Td10SetEmployeeRequest() : base(EnumTd10Command.SetEmployee)
        {
        }

        public Td10SetEmployeeRequest(string name, int cardId, int groupId, EnumUserType userType, EnumUserLockedState userState,
            string header = "", string text1 = "", string text2 = "", string text3 = "") : this()
        {
            // DateTime.Now is local time. A call on 2024-03-05 gives a lock date of day 5, month
            // 3, year 2044, at 00:00.
            var maxAllowableLockDate = DateTime.Now.AddYears(20);
            // CardId is zero-padded to at least three digits, so 7 gives "007" and 1234 stays
            // "1234". The name and each text line pass through SubStr with 16 or 20 respectively,
            // and a null argument becomes an empty string.
            Employee = new Employee
            {
                CardId = cardId.ToString("000"),
                Name = name?.SubStr(16) ?? string.Empty,
                GroupId = groupId,
                Admin = userType,
                State = userState,
                Locked = new Locked
                {
                    Date = new Date
                    {
                        Day = maxAllowableLockDate.Day,
                        Month = maxAllowableLockDate.Month,
                        Year = maxAllowableLockDate.Year
                    },
                    Time = new Time
                    {
                        Hour = 00,
                        Minute = 00
                    }
                },
                TextInfo = new TextInfo
                {
                    Header = header?.SubStr(20) ?? string.Empty,
                    Line1 = text1?.SubStr(20) ?? string.Empty,
                    Line2 = text2?.SubStr(20) ?? string.Empty,
                    Line3 = text3?.SubStr(20) ?? string.Empty
                }
            };
        }
    }
}
