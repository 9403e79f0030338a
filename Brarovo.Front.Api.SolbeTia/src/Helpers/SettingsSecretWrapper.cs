/*
 * Provides the stored pin, with a built-in default.
 */
using Brarovo.Front.Api.SolbeTia.Properties;

namespace Brarovo.Front.Api.SolbeTia.Helpers
{
    public static class SettingsSecretWrapper
    {
        /// <summary>
        /// Falls back to DefaultPin when the stored pin is null, empty or only whitespace.
        /// </summary>
        public static string Pin => WithDefault(Settings.Default.pin, DefaultPin);

        internal const string DefaultPin = "12344321";

        private static string WithDefault(string value, string defaultValue)
        {
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
        }
    }
}
