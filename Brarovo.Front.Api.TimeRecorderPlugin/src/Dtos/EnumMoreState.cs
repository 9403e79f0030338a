using System.Runtime.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    /// <summary>
    /// Есть ли ещё данные для чтения (элемент More).
    /// </summary>
    public enum EnumMoreState
    {
        [EnumMember(Value = "0")]
        NoMoreData = 0,
        [EnumMember(Value = "1")]
        DataAvailable = 1
    }
}
