using System.Runtime.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    /// <summary>
    /// Наличие пробивок в устройстве.
    /// </summary>
    public enum EnumStampsState
    {
        [EnumMember(Value = "Empty")]
        Empty,
        [EnumMember(Value = "Available")]
        Available
    }
}
