/*
 * Recognises a localization key inside a display string. A key is written with the "&&" marker in
 * front of it, as in "&&cl_name"; TryGetKey hands back the key without its marker, and any other
 * string, null included, is not a key.
 */
using System;

namespace CradleLoader.Localization
{
    /// <summary>
    /// Reads the "&amp;&amp;key" form that labels, choices and titles use for localized texts.
    /// </summary>
    internal static class LocalizedString
    {
        private const string Marker = "&&";

        /// <summary>
        /// True when raw is the marker followed by at least one character; key is then the part
        /// after the marker, otherwise null.
        /// </summary>
        internal static bool TryGetKey(string raw, out string key)
        {
            if (raw != null && raw.Length > Marker.Length && raw.StartsWith(Marker, StringComparison.Ordinal))
            {
                key = raw.Substring(Marker.Length);
                return true;
            }
            key = null;
            return false;
        }
    }
}
