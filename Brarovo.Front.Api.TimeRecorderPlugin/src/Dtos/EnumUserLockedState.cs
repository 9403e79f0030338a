using System.Runtime.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    /// <summary>
    /// Состояние блокировки сотрудника.
    /// </summary>
    public enum EnumUserLockedState
    {
        [EnumMember(Value = "Valid")]
        Valid,
        [EnumMember(Value = "Locked")]
        Locked
    }
}
