/*
 * Shortens a Guid's text for display, keeping a few leading and trailing characters joined by two
 * dots.
 */
using System;

namespace Brarovo.Front.Api.SolbeTia.Extensions
{
    public static class GuidExtensions
    {
        public static string ToTrimString(this Guid orderId, int showCharsCount = 4)
        {
            var guid = orderId.ToString();

            // The default text is 36 characters, so counts of 18 or more, or non-positive, return
            // it whole.
            if (showCharsCount >= guid.Length / 2 || showCharsCount <= 0)
            {
                return guid;
            }
            return guid.Substring(0, showCharsCount) + ".." + guid.Substring(guid.Length - showCharsCount, showCharsCount);
        }
    }
}
