/*
 * Holds the Telegram log load type given at construction; the private setter keeps it fixed
 * afterward.
 */
using Brarovo.Front.Api.SolbeTia.LogSender.Enums;

namespace Brarovo.Front.Api.SolbeTia.LogSender.Models
{
    public class GetLogFileFromPluginTelegramOptions
    {
        public GetLogFileFromPluginTelegramOptions(TelegramLogLoadTypes loadType)
        {
            this.loadType = loadType;
        }

        public TelegramLogLoadTypes loadType { get; private set; }
    }
}
