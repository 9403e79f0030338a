/*
 * Runs a remote command that gathers plugin log files for a given day and sends them to a chosen
 * target. CanBeExecute checks the date and the optional log types before Execute runs. Execute
 * then reads the other parameters, with defaults where they are absent, and requires the options
 * object that matches the target. It sends the request through LogSenderProvider, waits for the
 * result and turns it into a command result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Brarovo.Front.Api.SolbeTia.Extensions;
using Brarovo.Front.Api.SolbeTia.Logger;
using Brarovo.Front.Api.SolbeTia.LogSender;
using Brarovo.Front.Api.SolbeTia.LogSender.Enums;
using Brarovo.Front.Api.SolbeTia.LogSender.Models;
using Brarovo.Front.Api.SolbeTia.RemoteCommands.Enums;
using Brarovo.Front.Api.SolbeTia.RemoteCommands.Models;

namespace Brarovo.Front.Api.SolbeTia.RemoteCommands.Commands
{
    internal class GetLogCommand : BaseRemoteCommand
    {
        private static readonly PluginLogger _logger = new PluginLogger($@"{nameof(GetLogCommand)}");

        private const string DATE_PARAMETER_NAME = "date";
        private const string LOG_TYPES_PARAMETER_NAME = "logTypes";
        private const string LOG_NAMES_PARAMETER_NAME = "logNames";
        private const string TARGET_PARAMETER_NAME = "target";
        private const string TELEGRAM_OPTIONS_PARAMETER_NAME = "telegramOptions";
        private const string SERVICE_OPTIONS_PARAMETER_NAME = "serviceOptions";

        /// <summary>
        /// Set once when the command is built; it is null when the host restaurant lookup returns
        /// null.
        /// </summary>
        private readonly string crmId;

        public GetLogCommand(RemoteCommandResponse response) 
            : base(response)
        {
            crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
        }
        
        /// <summary>
        /// Checks only the parameters that Execute parses without a fallback (the date) and the log
        /// types, so Execute's ParseExact of the date cannot fail after this returns true.
        /// </summary>
        public override bool CanBeExecute(out string description)
        {
            description = null;
            if (Command.Parameters.IsNullOrEmpty())
            {
                description = "Parameters are not defined";
                return false;
            }

            if (!Command.Parameters.TryGetValue(DATE_PARAMETER_NAME, out string dateString))
            {
                description = $"Parameter '{DATE_PARAMETER_NAME}' is not defined";
                return false;
            }

            // A null format provider means the current culture is used; the exact pattern accepts
            // "2024-03-05" but rejects "2024-3-5" or a value with a time part.
            if (!DateTime.TryParseExact(dateString, "yyyy-MM-dd", null, DateTimeStyles.None, out _))
            {
                description = $"Parameter '{DATE_PARAMETER_NAME}' is invalid. Format string to 'yyyy-MM-dd'";
                return false;
            }

            // A missing log types entry is allowed; only one that is present but cannot be parsed
            // makes the command invalid.
            if (Command.Parameters.TryGetValue(LOG_TYPES_PARAMETER_NAME, out string logTypeString) 
                && !TryGetLogTypes(logTypeString, out _))
            {
                description = $"Parameter '{LOG_TYPES_PARAMETER_NAME}' is invalid";
                return false;
            }

            return true;
        }

        protected override RemoteCommandExecuteResult Execute()
        {
            _logger.InfoCallerOnly();

            // Has no error handling of its own, so this relies on CanBeExecute having accepted the
            // date first.
            DateTime date = DateTime.ParseExact(Command.Parameters[DATE_PARAMETER_NAME], "yyyy-MM-dd", null);
            // A missing or unparsable log types value falls back to None instead of failing.
            LogRequestTypes requestTypes = Command.Parameters.TryGetValue(LOG_TYPES_PARAMETER_NAME, out string logTypesString) 
                                           && TryGetLogTypes(logTypesString, out LogRequestTypes requestLogTypes)
                ? requestLogTypes
                : LogRequestTypes.None;

            // Expects a JSON array of strings such as ["main","errors"]; an absent or empty value
            // gives null.
            List<string> logFilesName = Command.Parameters.TryGetValue(LOG_NAMES_PARAMETER_NAME, out string logNamesString) 
                                        && !string.IsNullOrEmpty(logNamesString)
                ? JsonConvert.DeserializeObject<List<string>>(logNamesString)
                : null;
            
            // Lower-cased so "Telegram" and "telegram" choose the same branch; with no target the
            // log is sent to "service".
            string target = Command.Parameters.TryGetValue(TARGET_PARAMETER_NAME, out string targetString) 
                                        && !string.IsNullOrEmpty(targetString)
                ? targetString.ToLower()
                : "service";

            GetLogFileFromPluginServiceOptions serviceOptions = null;
            // Each target needs its own options object; a target other than "service" or
            // "telegram" passes both options as null.
            if (target == "service")
            {
                if (!Command.Parameters.TryGetValue(SERVICE_OPTIONS_PARAMETER_NAME, out string serviceOptionsString)
                    || string.IsNullOrEmpty(serviceOptionsString))
                {
                    return new RemoteCommandExecuteResult(
                        RemoteCommandResult.Failed, 
                        $"Parameter '{SERVICE_OPTIONS_PARAMETER_NAME}' not defined");
                }
                serviceOptions = JsonConvert.DeserializeObject<GetLogFileFromPluginServiceOptions>(serviceOptionsString);
            }

            GetLogFileFromPluginTelegramOptions telegramOptions = null;
            if (target == "telegram")
            {
                if (!Command.Parameters.TryGetValue(TELEGRAM_OPTIONS_PARAMETER_NAME, out string telegramOptionsString)
                    || string.IsNullOrEmpty(telegramOptionsString))
                {
                    return new RemoteCommandExecuteResult(
                        RemoteCommandResult.Failed, 
                        $"Parameter '{TELEGRAM_OPTIONS_PARAMETER_NAME}' not defined");
                }
                telegramOptions = JsonConvert.DeserializeObject<GetLogFileFromPluginTelegramOptions>(telegramOptionsString);
            }
            
            // Blocks the calling thread until the asynchronous send finishes.
            LogSendResult result = LogSenderProvider.SendLogFilesToSender(
                new GetLogFilesFromPluginRequestData(date, requestTypes, logFilesName, serviceOptions, telegramOptions), 
                crmId,
                null,
                target).GetAwaiter().GetResult();
            // The sender's Data is passed on as the result text, whether the send succeeded or
            // failed.
            return new RemoteCommandExecuteResult(result.Success ? RemoteCommandResult.Success : RemoteCommandResult.Failed, result.Data);
        }

        /// <summary>
        /// Accepts a hex form or anything Enum.TryParse takes. For example, "0x1F" drops the
        /// prefix, parses "1F" as hex and casts 31 to the enum. A value without the prefix, such as
        /// "5" or a member name, goes to Enum.TryParse. An all-zero value like "0x00" or "0" trims
        /// to an empty string, which both parses reject, so the method returns false.
        /// </summary>
        private bool TryGetLogTypes(string logTypeString, out LogRequestTypes logTypes)
        {
            logTypes = LogRequestTypes.None;
            if (string.IsNullOrEmpty(logTypeString)) return false;

            var isHex = logTypeString.StartsWith("0x");
            logTypeString = logTypeString.Replace("0x", "");
            logTypeString = logTypeString.TrimStart('0');
            if (isHex && int.TryParse(logTypeString, System.Globalization.NumberStyles.HexNumber, null, out var hexValue))
            {
                logTypes = (LogRequestTypes)hexValue;
                return true;
            }
            return Enum.TryParse(logTypeString, out logTypes);
        }
    }
}
