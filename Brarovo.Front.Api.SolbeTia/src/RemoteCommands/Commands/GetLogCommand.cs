/*
 * Checks and runs a remote command that asks for one day's plugin log files to be sent either to
 * the payment service or to a Telegram target. CanBeExecute checks the required date and the
 * optional log-type parameters. Execute parses them again and assumes that check has passed, so a
 * missing or malformed date makes it throw. The values are gathered into a
 * GetLogFilesFromPluginRequestData and passed to LogSenderProvider, and the command waits
 * synchronously for the send to finish. The sender's success flag and data become the command
 * result.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Brarovo.Front.Api.SolbeTia.LogSender;
using Brarovo.Front.Api.SolbeTia.LogSender.Enums;
using Brarovo.Front.Api.SolbeTia.LogSender.Models;
using Brarovo.Front.Api.SolbeTia.RemoteCommands.Enums;
using Brarovo.Front.Api.SolbeTia.RemoteCommands.Models;
using Brarovo.Front.Api.Plugins.Common.Extensions;
using Brarovo.Front.Api.Plugins.Common.Logger;

namespace Brarovo.Front.Api.SolbeTia.RemoteCommands.Commands
{
    internal class GetLogCommand : BaseRemoteCommand
    {
        private static readonly PluginLogger _logger = new PluginLogger("GetLogCommand");
        /// <summary>
        /// Read once at construction and passed as is to the log sender; it is null when no host
        /// restaurant is returned.
        /// </summary>
        private readonly string crmId;
        
        private const string DATE_PARAMETER_NAME = "date";
        private const string LOG_TYPES_PARAMETER_NAME = "logTypes";
        private const string LOG_NAMES_PARAMETER_NAME = "logNames";
        private const string TARGET_PARAMETER_NAME = "target";
        private const string TELEGRAM_OPTIONS_PARAMETER_NAME = "telegramOptions";
        private const string SERVICE_OPTIONS_PARAMETER_NAME = "serviceOptions";
        
        public GetLogCommand(RemoteCommandResponse response) : base(response)
        {
            crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
        }

        public override bool CanBeExecute(out string description)
        {
            description = null;
            
            if (Command.Parameters.IsNullOrEmpty())
            {
                description = "Parameters are not defined";
                return false;
            }
            
            if (!Command.Parameters.TryGetValue(DATE_PARAMETER_NAME, out var dateString))
            {
                description = $"Parameter '{DATE_PARAMETER_NAME}' is not defined";
                return false;
            }

            // The date must match the pattern exactly: a four-digit year and a two-digit month and
            // day, with no time part. Execute parses it again with the same pattern.
            if (!DateTime.TryParseExact(dateString, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out var date))
            {
                description = $"Parameter '{DATE_PARAMETER_NAME}' is invalid. Format string to 'yyyy-MM-dd'";
                return false;
            }

            // logTypes is optional and is checked only when present. The parsed value is thrown
            // away here because Execute parses it again.
            if (Command.Parameters.TryGetValue(LOG_TYPES_PARAMETER_NAME, out var logTypeString))
            {
                if (!TryGetLogTypes(logTypeString, out var logTypes))
                {
                    description = $"Parameter '{LOG_TYPES_PARAMETER_NAME}' is invalid";
                    return false;
                }
            }

            return true;
        }
        
        protected override RemoteCommandExecuteResult Execute()
        {
            _logger.InfoCallerOnly("Execute");
            
            // ParseExact throws on a bad value, so this line relies on CanBeExecute having
            // accepted the date.
            var requestDate = DateTime.ParseExact(Command.Parameters[DATE_PARAMETER_NAME], "yyyy-MM-dd", null);
            // A missing or unparsable logTypes value gives LogRequestTypes.None instead of failing
            // the command.
            var requestLog = Command.Parameters.TryGetValue(LOG_TYPES_PARAMETER_NAME, out var logTypeString) && TryGetLogTypes(logTypeString, out var logTypes) 
                ? logTypes : LogRequestTypes.None;

            // logNames must be a JSON array of strings. Malformed JSON throws out of Execute,
            // while an absent or empty value leaves the list null.
            var logNames = Command.Parameters.TryGetValue(LOG_NAMES_PARAMETER_NAME, out var logNamesString) && !string.IsNullOrEmpty(logNamesString)
                ? JsonConvert.DeserializeObject<List<string>>(logNamesString) : null;

            // The target defaults to "service" and is lower-cased, so "Telegram" selects the
            // telegram branch. Any other value is sent with neither options object.
            var target = Command.Parameters.TryGetValue(TARGET_PARAMETER_NAME, out var targetString) && !string.IsNullOrEmpty(targetString) ? targetString.ToLower() : "service";

            GetLogFileFromPluginServiceOptions serviceOptions = null;
            GetLogFileFromPluginTelegramOptions telegramOptions = null;

            // Each target needs its own options JSON. A missing options value fails the command
            // before anything is sent.
            if (target == "service")
            {
                if(!Command.Parameters.TryGetValue(SERVICE_OPTIONS_PARAMETER_NAME, out var serviceOptionsString) || string.IsNullOrEmpty(serviceOptionsString))
                    return new RemoteCommandExecuteResult(RemoteCommandResult.Failed, 
                        $"Parameter '{SERVICE_OPTIONS_PARAMETER_NAME}' not defined");
                
                serviceOptions = JsonConvert.DeserializeObject<GetLogFileFromPluginServiceOptions>(serviceOptionsString);
            }
            
            if (target == "telegram")
            {
                if(!Command.Parameters.TryGetValue(TELEGRAM_OPTIONS_PARAMETER_NAME, out var telegramOptionsString) || string.IsNullOrEmpty(telegramOptionsString))
                    return new RemoteCommandExecuteResult(RemoteCommandResult.Failed, 
                        $"Parameter '{TELEGRAM_OPTIONS_PARAMETER_NAME}' not defined");
                
                telegramOptions = JsonConvert.DeserializeObject<GetLogFileFromPluginTelegramOptions>(telegramOptionsString);
            } 
            
            // GetAwaiter().GetResult() blocks this thread until the send completes and rethrows
            // its exception without wrapping it in AggregateException.
            var response = LogSenderProvider.SendLogFilesToSender(
                    new GetLogFilesFromPluginRequestData(requestDate, requestLog, logNames, serviceOptions, telegramOptions),
                    crmId, null, target)
                .GetAwaiter().GetResult();
            return new RemoteCommandExecuteResult(response.Success ? RemoteCommandResult.Success : RemoteCommandResult.Failed, response.Data);
        }
        
        /// <summary>
        /// Every "0x" is removed and leading zeros are trimmed; a value that started with "0x" is
        /// then read as hexadecimal, otherwise Enum.TryParse is used, which accepts a member name,
        /// a comma-separated list of names or a number. For example, "0x0004" becomes "4". An
        /// all-zero value trims to empty and is rejected.
        /// </summary>
        private bool TryGetLogTypes(string logTypeString, out LogRequestTypes logTypes)
        {
            logTypes = LogRequestTypes.None;

            if (string.IsNullOrEmpty(logTypeString))
                return false;
            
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
