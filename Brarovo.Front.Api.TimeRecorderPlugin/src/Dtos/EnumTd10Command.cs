using System.Runtime.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    /// <summary>
    /// Команды устройства TD10.
    /// </summary>
    public enum EnumTd10Command
    {
        [EnumMember(Value = "GetConfig")]
        GetConfig,
        [EnumMember(Value = "GetDate")]
        GetDate,
        [EnumMember(Value = "SetDate")]
        SetDate,
        [EnumMember(Value = "Lock")]
        Lock,
        [EnumMember(Value = "Unlock")]
        Unlock,
        [EnumMember(Value = "GetActualPunches")]
        GetActualPunches,
        [EnumMember(Value = "GetNextActualPunches")]
        GetNextActualPunches,
        [EnumMember(Value = "AddPunch")]
        AddPunch,
        [EnumMember(Value = "DeletePunch")]
        DeletePunch,
        [EnumMember(Value = "DeleteAllPunches")]
        DeleteAllPunches,
        [EnumMember(Value = "ReadAllEmployee")]
        ReadAllEmployee,
        [EnumMember(Value = "ReadNextEmployee")]
        ReadNextEmployee,
        [EnumMember(Value = "SetEmployee")]
        SetEmployee,
        [EnumMember(Value = "DeleteEmployee")]
        DeleteEmployee,
        [EnumMember(Value = "DeleteAllEmployee")]
        DeleteAllEmployee
    }
}
