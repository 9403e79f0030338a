/*
 * Payload with an access token, a hash and settings, which default to null.
 */
namespace Brarovo.Front.Api.SolbeTia.Models;

public class LorbebexSettingsResponseData
{
    public string access_token { get; set; }
    public string hash { get; set; }
    public LorbebexSettings settings { get; set; } = null;
}
