/*
 * Tells picture sources that name an image in the owning mod's Res folder ("res:<path>") from the
 * game's own chip images, and extracts and checks their path: relative, with '/' separators and
 * no "..", so it stays inside the mod's folder.
 */
using System;

namespace CradleLoader.Map.Authoring
{
    /// <summary>Picture sources of the form <c>res:&lt;path&gt;</c>.</summary>
    public static class CmapImageSource
    {
        public const string Prefix = "res:";

        public static bool IsModImage(string image)
        {
            return image != null && image.StartsWith(Prefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// The Res path of a mod image, such as "maps/sky.png" for "res:maps\sky.png"; false with
        /// the reason when it is not one or leaves the mod's folder.
        /// </summary>
        public static bool TryGetModPath(string image, out string path, out string error)
        {
            path = null;
            if (!IsModImage(image))
            {
                error = "'" + image + "' does not start with " + Prefix + ".";
                return false;
            }
            string candidate = image.Substring(Prefix.Length).Trim().Replace('\\', '/');
            if (candidate.Length == 0)
            {
                error = "'" + image + "' names no file.";
                return false;
            }
            if (candidate.StartsWith("/", StringComparison.Ordinal) || candidate.Contains(":")
                || Array.IndexOf(candidate.Split('/'), "..") >= 0)
            {
                error = "'" + image + "' must be a path inside the mod's Res folder.";
                return false;
            }
            path = candidate;
            error = null;
            return true;
        }
    }
}
