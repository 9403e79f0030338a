/*
 * Saves the application settings under a lock so concurrent callers write one at a time; a failed
 * Save is logged and not rethrown.
 */
using System;
using Brarovo.Front.Api.Plugins.Common.Logger;
using Brarovo.Front.Api.SolbeTia.Properties;

namespace Brarovo.Front.Api.SolbeTia.Helpers
{
    public static class SettingsSaver
    {
        private static readonly PluginLogger _logger = new PluginLogger("SettingsSaver");
        private static readonly object _saveLock = new object();

        public static void SafeSaveSettings()
        {
            // The lock is static, so saves made through this method are serialized across the
            // whole process.
            lock (_saveLock)
            {
                try
                {
                    _logger.Info("Saving settings");

                    Settings.Default.Save();
                    
                    return;
                }
                catch (Exception e)
                {
                    _logger.Error($"Settings.Default.Save() failed: {e.Message}");
                }
            }
        }
    }
}
