/*
 * JSON bodies for a payment register call: the request sends a "configurationId" and the response
 * returns a "state" string.
 */
using System;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.SolbeTia.PaymentRegister.Models
{
    public class PaymentRegisterRequest
    {
        [JsonProperty("configurationId")]
        public Guid ConfigurationId { get; set; }
    }

    public class PaymentRegisterResponse
    {
        [JsonProperty("state")]
        public string State { get; set; }
    }
}
