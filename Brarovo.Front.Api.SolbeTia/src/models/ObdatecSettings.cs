/*
 * Serializable settings: an access token, an integer hold timeout, a QR URL string, a text and a
 * print flag.
 */
using System;

namespace Brarovo.Front.Api.SolbeTia.models
{
    [Serializable]
    public class ObdatecSettings
    {
        public string access_token { get; set; }
        public int paymentHoldTimeout { get; set; }
        public string obdatecQrPaymentUrl { get; set; }
        public string text { get; set; }
        public bool printObdatecQr { get; set; }
    }
}
