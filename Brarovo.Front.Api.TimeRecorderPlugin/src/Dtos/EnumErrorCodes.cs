using System.Runtime.Serialization;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Dtos
{
    /// <summary>
    /// Коды ошибок устройства (элемент Error) и плагина; значение - текст ошибки.
    /// </summary>
    public enum EnumErrorCodes
    {
        [EnumMember(Value = "Нет ошибки")]
        NoError = 0,
        [EnumMember(Value = "Неизвестная команда")]
        UnknownCommand = 1,
        [EnumMember(Value = "Устройство не заблокировано")]
        NotLocked = 2,
        [EnumMember(Value = "Устройство уже заблокировано")]
        AlreadyLocked = 3,
        [EnumMember(Value = "Неверные данные")]
        InvalidData = 4,
        [EnumMember(Value = "Пробивка не найдена")]
        PunchNotFound = 5,
        [EnumMember(Value = "Сотрудник не найден")]
        EmployeeNotFound = 6,
        [EnumMember(Value = "Неверные данные запроса")]
        InvalidRequestData = 9000,
        [EnumMember(Value = "Данные не получены")]
        NoDataReceived = 10000,
        [EnumMember(Value = "Ошибка соединения")]
        ConnectionError = 20000
    }
}
