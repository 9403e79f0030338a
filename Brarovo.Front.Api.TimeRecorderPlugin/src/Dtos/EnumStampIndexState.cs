using System.Runtime.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    /// <summary>
    /// Состояние пробивки.
    /// </summary>
    public enum EnumStampIndexState
    {
        [EnumMember(Value = "StampIn")]
        StampIn,
        [EnumMember(Value = "StampOut")]
        StampOut,
        [EnumMember(Value = "StampInOut")]
        StampInOut,
        [EnumMember(Value = "HighlightingOnly")]
        HighlightingOnly,
        [EnumMember(Value = "Change")]
        Change
    }
}
