namespace Brarovo.Front.Api.SolbeTia.LogSender;

/// <summary>
/// Base sender for external service.
/// </summary>
internal class ServiceLogSenderBase : ILogSender
{
    protected const string STRING_FORMAT_ARCHIVE_NAME = "Logs_from_CrmId:{0}_{1}";
    /// <summary>
    /// Sender name.
    /// </summary>
    public string Name => $"Service";
}
