/*
 * Defines one string constant, "ERR_NOT_FOUND", under the name PLUGIN_SETTINGS_NOT_FOUND.
 */
namespace Brarovo.Front.Api.SolbeTia.Consts
{
    public static class BankResponseErrorCodes
    {
        public const string PLUGIN_SETTINGS_NOT_FOUND = "ERR_NOT_FOUND";
    }
}
