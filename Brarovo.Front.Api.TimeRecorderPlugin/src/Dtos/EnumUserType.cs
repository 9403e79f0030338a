using System.Runtime.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    /// <summary>
    /// Тип сотрудника.
    /// </summary>
    public enum EnumUserType
    {
        [EnumMember(Value = "User")]
        User,
        [EnumMember(Value = "Admin")]
        Admin
    }
}
