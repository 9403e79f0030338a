/*
 * Shortens a Guid for display by keeping its first and last characters around "..".
 */
using System;

namespace Brarovo.Front.Api.Plugins.Common.Extensions
{
    public static class GuidExtensions
    {
        public static string ToTrimString(this Guid orderId, int showCharsCount = 4)
        {
            var fullString = orderId.ToString();
            // The standard Guid string has 36 characters, so any count of 18 or more, or 0 or
            // less, returns it whole. The default of 4 gives the first 4 and last 4 characters, 10
            // characters in all.
            if (showCharsCount >= fullString.Length / 2 || showCharsCount <= 0)
            {
                return fullString;
            }

            return fullString.Substring(0, showCharsCount) + ".." + fullString.Substring(fullString.Length - showCharsCount, showCharsCount);
        }
    }
}
