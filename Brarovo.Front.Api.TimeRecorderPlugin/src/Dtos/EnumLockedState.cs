using System.Runtime.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    /// <summary>
    /// Состояние блокировки устройства.
    /// </summary>
    public enum EnumLockedState
    {
        [EnumMember(Value = "Unlocked")]
        Unlocked,
        [EnumMember(Value = "Locked")]
        Locked
    }
}
