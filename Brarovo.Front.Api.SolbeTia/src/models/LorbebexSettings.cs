/*
 * Serializable settings for precheck QR printing (enable flag, type, text before and after) and
 * two fast-check payment timing values.
 */
using System;

namespace Brarovo.Front.Api.SolbeTia.Models;

[Serializable]
public class LorbebexSettings
{
    public bool precheck_qr_enabled { get; set; } = false;
    public string precheck_qr_type { get; set; }
    public string precheck_qr_before_text { get; set; }
    public string precheck_qr_after_text { get; set; }
    public int fastcheck_payment_wait_timeout { get; set; }
    public int fastcheck_payment_cancel_delay { get; set; }
}
