/*
 * Turns a command's Type string into a class under this assembly's RemoteCommands.Commands
 * namespace by reflection and constructs it with the command's parameters. An unknown type yields
 * null, while any other failure is logged and rethrown.
 */
using Brarovo.Front.Api.SolbeTia.Logger;
using Brarovo.Front.Api.SolbeTia.RemoteCommands.Models;
using System;
using System.Reflection;

namespace Brarovo.Front.Api.SolbeTia.RemoteCommands
{
    /// <summary>
    /// Класс создания экземпляра <see cref="BaseRemoteCommand"/>
    /// </summary>
    public static class RemoteCommandCreator
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(RemoteCommandCreator));
        private static readonly string AssemblyName = Assembly.GetExecutingAssembly().GetName().Name;

        /// <summary>
        /// Создать экземпляр команды
        /// </summary>
        /// <param name="response">Параметры создания</param>
        /// <returns>Экземпляр команды</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static BaseRemoteCommand CreateCommand(RemoteCommandResponse response)
        {
            try
            {
                var commandTypeName = GetCommandTypeName(response.Type);
                // The full name uses the assembly name as the root namespace; for example, type
                // "Restart_Terminal" is looked up as
                // AssemblyName.RemoteCommands.Commands.RestartTerminalCommand, matching
                // case-sensitively.
                var type = Type.GetType(AssemblyName + ".RemoteCommands.Commands." + commandTypeName);
                if (type == null)
                {
                    return null;
                }

                // The class needs a public constructor taking RemoteCommandResponse, and "as"
                // yields null if it does not derive from BaseRemoteCommand.
                return Activator.CreateInstance(type, new object[] { response }) as BaseRemoteCommand;
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on create command with type '{response.Type}'", ex);
                throw;
            }
        }

        private static string GetCommandTypeName(string type)
        {
            if (string.IsNullOrWhiteSpace(type))
            {
                throw new ArgumentNullException("Type of command is not defined");
            }

            // Only underscores are removed and no casing changes, so "reboot_device" becomes
            // "rebootdeviceCommand".
            return type.Replace("_", "") + "Command";
        }
    }
}
