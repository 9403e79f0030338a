/*
 * Wraps the settings so the file's top-level object has a single AppSettings property.
 */
namespace Brarovo.Front.Api.DigitalSignage.Settings
{
    public class AppSettingsRoot
    {
        public AppSettings AppSettings { get; set; }
    }
}
