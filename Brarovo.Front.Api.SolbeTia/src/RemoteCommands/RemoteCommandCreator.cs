/*
 * Maps a server command's type string to a command class by naming convention and builds it by
 * reflection. The class is passed the whole response. An unknown type yields null. Any other
 * failure is logged and rethrown, so the manager reports the command as Failed.
 */
using Brarovo.Front.Api.SolbeTia.RemoteCommands.Models;
using Brarovo.Front.Api.Plugins.Common.Logger;
using System;
using System.Reflection;

namespace Brarovo.Front.Api.SolbeTia.RemoteCommands
{
    public static class RemoteCommandCreator
    {
        private static readonly PluginLogger _logger = new PluginLogger("RemoteCommandCreator");       
        private static readonly string AssemblyName = Assembly.GetExecutingAssembly().GetName().Name;

        public static BaseRemoteCommand CreateCommand(RemoteCommandResponse response)
        {
            try
            {
                string classTypeName = GetCommandTypeName(response.Type);
                // The lookup uses no assembly qualifier, so the class must sit in this assembly
                // under the RemoteCommands.Commands namespace, and the name must match exactly
                // with its case.
                var objType = Type.GetType(
                    $"{AssemblyName}.RemoteCommands.Commands.{classTypeName}");
                if (objType == null) return null;

                var param = new object[] { response };
                // The command class needs a constructor that takes a RemoteCommandResponse. If it
                // has none, CreateInstance throws and the catch below logs the error and rethrows
                // it.
                object res = Activator.CreateInstance(objType, param);
                return res as BaseRemoteCommand;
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
            // Underscores are dropped and a suffix is added, so "Update_Settings" maps to
            // "UpdateSettingsCommand".
            return $"{type.Replace("_", "")}Command";
        }
    }
}
