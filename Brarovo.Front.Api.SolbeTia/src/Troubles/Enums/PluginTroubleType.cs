/*
 * Trouble kinds whose Russian Description attributes read "unknown error" and "web socket
 * connection lost", with values 0 and 1.
 */
using System.ComponentModel;

namespace Brarovo.Front.Api.SolbeTia.Troubles.Enums
{
    public enum PluginTroubleType
    {
        [Description("Неизвестная ошибка")]
        Unknown,
        [Description("Разрыв соединения по веб-сокету")]
        WebSocketDisconnected
    }
}
