/*
 * Two choices, Archive and FileList, with implicit values 0 and 1.
 */
namespace Brarovo.Front.Api.SolbeTia.LogSender.Enums
{
    public enum TelegramLogLoadTypes
    {
        Archive,
        FileList
    }
}
