/*
 * What a log request carries (files of a day, or the lines around a moment) and what a sender answers.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.SolbeTia.LogSender.Enums;

namespace Brarovo.Front.Api.SolbeTia.LogSender.Models
{
    public class LogSendResult
    {
        public LogSendResult(bool success, string data)
        {
            Success = success;
            Data = data;
        }

        public bool Success { get; }
        public string Data { get; }
    }

    public class GetLogFileFromPluginServiceOptions
    {
        public string url { get; set; }
    }

    public class GetLogFilesFromPluginRequestData
    {
        public GetLogFilesFromPluginRequestData()
        {
        }

        public GetLogFilesFromPluginRequestData(DateTime date, LogRequestTypes logTypes, List<string> logNames,
            GetLogFileFromPluginServiceOptions serviceOptions, GetLogFileFromPluginTelegramOptions telegramOptions)
        {
            this.date = date;
            this.logTypes = logTypes;
            this.logNames = logNames;
            this.serviceOptions = serviceOptions;
            this.telegramOptions = telegramOptions;
        }

        public DateTime date { get; set; }
        public LogRequestTypes logTypes { get; set; }
        public List<string> logNames { get; set; }
        public GetLogFileFromPluginServiceOptions serviceOptions { get; set; }
        public GetLogFileFromPluginTelegramOptions telegramOptions { get; set; }
    }

    public class GetLogTextFromPluginRequestData
    {
        public string url { get; set; }
        public string logName { get; set; }
        public DateTime datetime { get; set; }
        /// <summary>Minutes either side of <see cref="datetime"/>.</summary>
        public int interval { get; set; }
    }
}
