/*
 * Chooses whether logs are loaded as an archive or a file list.
 */
namespace ObdatecService.Dashboard.Models.Logs.Enums
{
    public enum TelegramLogLoadTypes
    {
        Archive = 0,
        FileList = 1,
    }
}
