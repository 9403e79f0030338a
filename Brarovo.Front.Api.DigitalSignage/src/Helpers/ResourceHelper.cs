/*
 * Shortens a resource name to its last 50 characters, turns each slash into an underscore, then
 * trims underscores from both ends.
 */
using System;

namespace Brarovo.Front.Api.DigitalSignage.Helpers
{
    public static class ResourceHelper
    {
        public static string FormatResourceName(string resourceName)
        {
            // For example, "img/a.png" is under 50 characters, so it is kept whole and becomes
            // "img_a.png".
            var length = Math.Min(50, resourceName.Length);
            return resourceName.Substring((resourceName.Length - length), length).Replace("/", "_").Trim('_');
        }
    }
}
