/*
 * Maps the precheque_qr_type setting string to a mode and back. Only NPK, in any letter case,
 * selects NPK; every other value, including null, means LINK.
 */
using System;

namespace Brarovo.Front.Api.SolbeTia.PrechequeQR.Enums
{
    /// <summary>
    /// Converts the <c>precheque_qr_type</c> setting values into <see cref="PrechequeQrTypes"/>.
    /// </summary>
    public static class PrechequeQrTypesExtensions
    {
        private const string NpkValue = "NPK";
        private const string LinkValue = "LINK";

        /// <summary>
        /// Parses a setting value case-insensitively. Unknown and empty values fall back to LINK,
        /// so installations without this setting keep working without NPK requests.
        /// </summary>
        public static PrechequeQrTypes Parse(string value)
        {
            // string.Equals returns false for null, so a missing setting reads as LINK, while
            // "npk" and "Npk" both give NPK.
            return string.Equals(value, NpkValue, StringComparison.OrdinalIgnoreCase)
                ? PrechequeQrTypes.Npk
                : PrechequeQrTypes.Link;
        }

        /// <summary>
        /// Single source of truth for plugin setting values: stable, not affected by the current culture.
        /// </summary>
        public static string ToSettingString(this PrechequeQrTypes type)
        {
            return type == PrechequeQrTypes.Npk ? NpkValue : LinkValue;
        }

        /// <summary>
        /// Normalizes a setting value, unknown and empty values become LINK.
        /// </summary>
        public static string Normalize(string value)
        {
            // Round-trips a value through the enum: "npk" becomes "NPK", and "qr" or an empty
            // string becomes "LINK".
            return Parse(value).ToSettingString();
        }
    }
}
