/*
 * Settings for payment registration: a license module, timing and retry limits, and optional
 * payment and discount system identifiers.
 */
using System;

namespace Brarovo.Front.Api.SolbeTia.PaymentRegister.Options
{
    public class PaymentRegisterOptions
    {
        public string LicenseModuleId { get; set; }

        /// <summary>
        /// Defaults to 60000 ms.
        /// </summary>
        public int IntervalMs { get; set; } = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
        /// <summary>
        /// Defaults to 10000 ms.
        /// </summary>
        public int RepeatRequestIntervalMs { get; set; } = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;
        public int MaxRetries { get; set; } = 5;
        /// <summary>
        /// Null leaves the timeout unset here.
        /// </summary>
        public TimeSpan? RequestTimeout { get; set; }

        public Guid? PaymentConfigurationId { get; set; }
        public string PaymentSystemName { get; set; }
        public string PaymentSystemKey { get; set; }

        public Guid? DiscountConfigurationId { get; set; }
        public string DiscountSystemName { get; set; }
        public string DiscountSystemKey { get; set; }
    }
}
