/*
 * Loads terminal settings from a local JSON file for debugging and returns null instead of
 * throwing when the file is missing, unreadable or malformed.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.DigitalSignage.Models;
using System;
using System.IO;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
    public static class DigitalSignageDebugReader
    {
        public static bool IsDebug => Environment.GetEnvironmentVariable("DEBUG_PLUGIN") == "true";


        public static TerminalSettings ReadSettings(string path = @"C:/test/data.txt")
        {
            // A missing file is logged as a warning and returns null without any read being
            // attempted.
            if (!File.Exists(path))
            {
                PluginContext.Log.Warn("[Debug] Settings file not found: " + path);
                return null;
            }

            try
            {
                string json = File.ReadAllText(path);
                // Read and deserialization errors go to the catch below, which logs only the
                // exception message and returns null.
                var settings = JsonConvert.DeserializeObject<TerminalSettings>(json);
                PluginContext.Log.Info("[Debug] Settings loaded from " + path);
                return settings;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("[Debug] Failed to read settings from " + path + ": " + ex.Message);
                return null;
            }
        }


    }
}
