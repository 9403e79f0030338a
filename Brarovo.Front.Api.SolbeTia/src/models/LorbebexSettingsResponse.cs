/*
 * Settings response envelope: payload data plus status, error code and message.
 */
namespace Brarovo.Front.Api.SolbeTia.Models;

public class LorbebexSettingsResponse
{
    public LorbebexSettingsResponseData data { get; set; }
    public string status { get; set; }
    public string errorCode { get; set; }
    public string message { get; set; }
}
