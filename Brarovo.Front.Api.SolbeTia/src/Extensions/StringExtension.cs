/*
 * Shortens a string to its first and last N characters joined by two dots.
 */
namespace Brarovo.Front.Api.SolbeTia.Extensions
{
    public static class StringExtension
    {
        public static string ToShortString(this string str, int showCharsCount = 8)
        {
            if (string.IsNullOrEmpty(str))
            {
                return str;
            }

            // With the default 8, a 17-char string is returned whole because 17/2 = 8, while a
            // 20-char string becomes 8 + ".." + 8 = 18 chars; a non-positive count also returns
            // the input unchanged.
            if (showCharsCount >= str.Length / 2 || showCharsCount <= 0)
            {
                return str;
            }
            return str.Substring(0, showCharsCount) + ".." + str.Substring(str.Length - showCharsCount, showCharsCount);
        }
    }
}
