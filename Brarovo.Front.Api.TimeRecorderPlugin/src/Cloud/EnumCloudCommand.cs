/*
 * Lists the commands a cloud request can carry. The type-level StringEnumConverter writes each
 * member as its lowercase EnumMember text rather than its number, and reads that text back,
 * wherever the enum is serialized. An example is DeleteAllPunches, which becomes
 * "deleteallpunches" instead of 3.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Cloud
{
    [UsedImplicitly]
    [PublicAPI]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum EnumCloudCommand
    {
        [EnumMember (Value = "setdate" )]
        SetDate = 0,
        [EnumMember (Value = "addpunches" )]
        AddPunches = 1,
        [EnumMember (Value = "deletepunches" )]
        DeletePunches = 2,
        [EnumMember (Value = "deleteallpunches" )]
        DeleteAllPunches = 3,
        [EnumMember (Value = "readallpunches" )]
        ReadAllPunches = 4,
        [EnumMember (Value = "addemployees" )]
        AddEmployees = 5,
        [EnumMember (Value = "deleteallemployees" )]
        DeleteAllEmployees = 6,
        [EnumMember (Value = "deleteemployees" )]
        DeleteEmployees = 7,
        [EnumMember (Value = "readallemployees" )]
        ReadAllEmployees = 8
    }
}
