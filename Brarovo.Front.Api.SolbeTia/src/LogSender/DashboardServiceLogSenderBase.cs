namespace Brarovo.Front.Api.SolbeTia.LogSender
{
    internal class DashboardServiceLogSenderBase : ILogSender
    {
        /// <summary>
        /// Composite format with two slots: the CRM id first, then a second value.
        /// </summary>
        protected const string STRING_FORMAT_ARCHIVE_NAME = "Logs_from_CrmId:{0}_{1}";

        public string Name => "DashboardService";
    }
}
