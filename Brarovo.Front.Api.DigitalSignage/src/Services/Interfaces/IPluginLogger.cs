/*
 * Logging contract with info, warning and error levels, each taking only a message.
 */
namespace Brarovo.Front.Api.DigitalSignage.Services.Interfaces
{
    public interface IPluginLogger
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }
}
