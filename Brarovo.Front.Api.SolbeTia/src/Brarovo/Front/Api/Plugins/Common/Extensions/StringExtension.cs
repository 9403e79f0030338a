/*
 * Shortens a string for display by keeping its first and last showCharsCount characters around
 * "..". Null or empty input is returned unchanged.
 */
namespace Brarovo.Front.Api.Plugins.Common.Extensions
{
    public static class StringExtension
    {
        public static string ToShortString(this string str, int showCharsCount = 8)
        {
            if (string.IsNullOrEmpty(str))
            {
                return str;
            }
            // Shortening happens only when the count is positive and below half the length. For
            // example, a 20-character "abcdefghijklmnopqrst" with the default of 8 gives
            // "abcdefgh..mnopqrst", while a count of 10 returns the string whole.
            if (showCharsCount >= str.Length / 2 || showCharsCount <= 0)
            {
                return str;
            }

            return str.Substring(0, showCharsCount) + ".." + str.Substring(str.Length - showCharsCount, showCharsCount);
        }
    }
}
