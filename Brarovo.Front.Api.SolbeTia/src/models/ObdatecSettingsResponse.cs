/*
 * Response shape whose Data part holds a hash and an ObdatecSettings, next to status, error code
 * and message strings.
 */
namespace Brarovo.Front.Api.SolbeTia.models
{
    public class Data
    {
        public string hash { get; set; }
        public ObdatecSettings settings { get; set; }
    }

    public class ObdatecSettingsResponse
    {
        public Data data { get; set; }
        public string status { get; set; }
        public string errorCode { get; set; }
        public string message { get; set; }
    }
}
