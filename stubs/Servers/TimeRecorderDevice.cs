// Stand-in for 007's time recorder (TD10): HTTP with the custom method TD10 on one path, an XML <TD10Request> in and
// an XML <TD10Response> out (Command, Error, and what the command reads), as 007's Uploader and Dtos speak them.
// It keeps a clock, a lock, punches and employees in memory and refuses (Error != 0) what it can't do.
// The wire strings are the [EnumMember] values of 007's Dtos enums (EnumTd10Command, EnumErrorCodes, ...).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Servers
{
    public sealed class TimeRecorderDevice
    {
        // Error codes (EnumErrorCodes).
        private const int NoError = 0, UnknownCommand = 1, NotLocked = 2, AlreadyLocked = 3, InvalidData = 4,
            PunchNotFound = 5, EmployeeNotFound = 6;

        // Items per page of GetActualPunches/GetNextActualPunches and ReadAllEmployee/ReadNextEmployee.
        private const int PageSize = 2;

        private static readonly string[] StampStates = { "StampIn", "StampOut", "StampInOut", "HighlightingOnly", "Change" };
        private static readonly string[] UserTypes = { "User", "Admin" };
        private static readonly string[] UserStates = { "Valid", "Locked" };

        private static readonly string[] Commands =
        {
            "GetDate", "SetDate", "Lock", "Unlock", "GetActualPunches", "GetNextActualPunches", "AddPunch", "DeletePunch",
            "DeleteAllPunches", "ReadAllEmployee", "ReadNextEmployee", "SetEmployee", "DeleteEmployee", "DeleteAllEmployee",
        };

        // Every command but these needs the device locked first.
        private static readonly string[] WithoutLock = { "GetDate", "Lock", "Unlock" };

        private readonly object sync = new object();
        private TimeSpan clockOffset;
        private bool locked;
        private readonly List<Punch> punches = new List<Punch>();
        private readonly SortedDictionary<int, Employee> employees = new SortedDictionary<int, Employee>();
        private int punchCursor, employeeCursor;

        private sealed class Punch
        {
            public ulong UniqueId;
            public int CardId;
            public string State;
            public DateTime? In, Out;
        }

        private sealed class Employee
        {
            public int CardId, GroupId;
            public string Name, Admin, Header, Line1, Line2, Line3, State;
            public DateTime? Locked;
        }

        public void Map(WebApplication app, string path)
        {
            app.MapMethods(path, new[] { "TD10" }, async (HttpContext context) =>
            {
                var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
                XElement reply;
                lock (sync)
                    reply = Answer(body);
                Console.WriteLine($"TD10 {(string)reply.Element("Command")} -> Error {(string)reply.Element("Error")}");
                return Results.Content(reply.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
            });
        }

        private XElement Answer(string body)
        {
            XElement request;
            try { request = XElement.Parse(body); }
            catch (XmlException) { request = new XElement("TD10Request"); }

            var command = (string)request.Element("Command");
            var read = new XElement("Read");
            var error = request.Name != "TD10Request" ? InvalidData
                : !Commands.Contains(command) ? UnknownCommand
                : !locked && !WithoutLock.Contains(command) ? NotLocked
                : Execute(command, request, read);
            var reply = new XElement("TD10Response", new XElement("Command", command), new XElement("Error", error));
            if (error == NoError)
                reply.Add(read.Elements());
            return reply;
        }

        private int Execute(string command, XElement request, XElement read)
        {
            switch (command)
            {
                case "GetDate":
                    read.Add(new XElement("State",
                        new XElement("Locked", locked ? "Locked" : "Unlocked"),
                        new XElement("Stamps", punches.Count > 0 ? "Available" : "Empty")));
                    read.Add(DateAndTime(DateTime.Now + clockOffset, true));
                    return NoError;
                case "SetDate":
                    var clock = ReadDateTime(request);
                    if (clock == null)
                        return InvalidData;
                    clockOffset = clock.Value - DateTime.Now;
                    return NoError;
                case "Lock":
                    if (locked)
                        return AlreadyLocked;
                    locked = true;
                    return NoError;
                case "Unlock":
                    if (!locked)
                        return NotLocked;
                    locked = false;
                    return NoError;
                case "GetActualPunches":
                    punchCursor = 0;
                    return ReadPunches(read);
                case "GetNextActualPunches":
                    return ReadPunches(read);
                case "AddPunch":
                    return AddPunch(request.Element("Stamp"));
                case "DeletePunch":
                    var uniqueId = ulong.TryParse((string)request.Element("UniqueId"), out var id) ? id : 0;
                    return punches.RemoveAll(x => x.UniqueId == uniqueId) > 0 ? NoError : PunchNotFound;
                case "DeleteAllPunches":
                    punches.Clear();
                    return NoError;
                case "ReadAllEmployee":
                    employeeCursor = 0;
                    return ReadEmployees(read);
                case "ReadNextEmployee":
                    return ReadEmployees(read);
                case "SetEmployee":
                    return SetEmployee(request.Element("Employee"));
                case "DeleteEmployee":
                    var cardId = Number(request.Element("Employee")?.Element("CardId"));
                    return cardId != null && employees.Remove(cardId.Value) ? NoError : EmployeeNotFound;
                case "DeleteAllEmployee":
                    employees.Clear();
                    return NoError;
                default:
                    return UnknownCommand;
            }
        }

        /// <summary>A new punch (numbered after the highest UniqueId held) for UniqueId 0, otherwise a change of the punch with that UniqueId.</summary>
        private int AddPunch(XElement stamp)
        {
            var cardId = Number(stamp?.Element("CardId"));
            var state = (string)stamp?.Element("State");
            var inTime = ReadDateTime(stamp?.Element("In"));
            var outTime = ReadDateTime(stamp?.Element("Out"));
            if (cardId is not (>= 1 and <= 999) || !StampStates.Contains(state)
                || stamp.Element("In") != null && inTime == null || stamp.Element("Out") != null && outTime == null
                || !ulong.TryParse((string)stamp.Element("UniqueId"), out var uniqueId))
                return InvalidData;

            var punch = uniqueId == 0 ? new Punch { UniqueId = punches.Count == 0 ? 1 : punches.Max(x => x.UniqueId) + 1 } : punches.FirstOrDefault(x => x.UniqueId == uniqueId);
            if (punch == null)
                return PunchNotFound;
            if (uniqueId == 0)
                punches.Add(punch);
            punch.CardId = cardId.Value;
            punch.State = state;
            punch.In = inTime;
            punch.Out = outTime;
            return NoError;
        }

        private int SetEmployee(XElement employee)
        {
            var cardId = Number(employee?.Element("CardId"));
            var groupId = Number(employee?.Element("GroupId"));
            var admin = (string)employee?.Element("Admin");
            var state = (string)employee?.Element("State");
            var lockedUntil = ReadDateTime(employee?.Element("Locked"));
            if (cardId is not (>= 1 and <= 999) || groupId == null || !UserTypes.Contains(admin) || !UserStates.Contains(state)
                || employee.Element("Locked") != null && lockedUntil == null)
                return InvalidData;

            var text = employee.Element("TextInfo");
            employees[cardId.Value] = new Employee
            {
                CardId = cardId.Value,
                Name = (string)employee.Element("Name") ?? "",
                GroupId = groupId.Value,
                Admin = admin,
                Header = (string)text?.Element("Header") ?? "",
                Line1 = (string)text?.Element("Line1") ?? "",
                Line2 = (string)text?.Element("Line2") ?? "",
                Line3 = (string)text?.Element("Line3") ?? "",
                State = state,
                Locked = lockedUntil,
            };
            return NoError;
        }

        private int ReadPunches(XElement read)
        {
            var page = punches.Skip(punchCursor).Take(PageSize).Select((punch, i) => new XElement("StampIndex",
                new XAttribute("No", punchCursor + i + 1),
                new XElement("CardId", punch.CardId),
                new XElement("State", punch.State),
                new XElement("UniqueId", punch.UniqueId),
                punch.In == null ? null : new XElement("In", DateAndTime(punch.In.Value, false)),
                punch.Out == null ? null : new XElement("Out", DateAndTime(punch.Out.Value, false)))).ToList();
            punchCursor += page.Count;
            read.Add(new XElement("Amount", page.Count),
                new XElement("More", punchCursor < punches.Count ? 1 : 0),
                new XElement("Stamps", page));
            return NoError;
        }

        private int ReadEmployees(XElement read)
        {
            var page = employees.Values.Skip(employeeCursor).Take(PageSize).Select((employee, i) => new XElement("EmployeeIndex",
                new XAttribute("No", employeeCursor + i + 1),
                new XElement("CardId", employee.CardId.ToString("000")),
                new XElement("Name", employee.Name),
                new XElement("GroupId", employee.GroupId),
                new XElement("Admin", employee.Admin),
                new XElement("TextInfo",
                    new XElement("Header", employee.Header),
                    new XElement("Line1", employee.Line1),
                    new XElement("Line2", employee.Line2),
                    new XElement("Line3", employee.Line3)),
                new XElement("State", employee.State),
                employee.Locked == null ? null : new XElement("Locked", DateAndTime(employee.Locked.Value, false)))).ToList();
            employeeCursor += page.Count;
            read.Add(new XElement("Employee", page),
                new XElement("Amount", page.Count),
                new XElement("More", employeeCursor < employees.Count ? 1 : 0));
            return NoError;
        }

        private static int? Number(XElement element) => int.TryParse((string)element, out var number) ? number : null;

        /// <summary>The moment in the Date and Time children of the element, or null if they don't make one.</summary>
        private static DateTime? ReadDateTime(XElement element)
        {
            var date = element?.Element("Date");
            var time = element?.Element("Time");
            var parts = new[]
            {
                Number(date?.Element("Year")), Number(date?.Element("Month")), Number(date?.Element("Day")),
                Number(time?.Element("Hour")), Number(time?.Element("Minute")),
            };
            if (parts.Any(x => x == null))
                return null;
            try
            {
                return new DateTime(parts[0].Value, parts[1].Value, parts[2].Value, parts[3].Value, parts[4].Value,
                    Number(time.Element("Second")) ?? 0);
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        private static XElement[] DateAndTime(DateTime moment, bool seconds) => new[]
        {
            new XElement("Date", new XElement("Year", moment.Year), new XElement("Month", moment.Month), new XElement("Day", moment.Day)),
            new XElement("Time", new XElement("Hour", moment.Hour), new XElement("Minute", moment.Minute),
                seconds ? new XElement("Second", moment.Second) : null),
        };
    }
}
