/*
 * Resolves a combined path and accepts it only if it lands inside the root folder, returning null
 * for paths that cannot be resolved or that fall outside.
 */
using System;
using System.IO;

namespace CradleLoader.Res.Mounts
{
    internal static class PathSandbox
    {
        /// <summary>
        /// Returns the full path of <paramref name="combinedPath"/> only if it stays inside
        /// <paramref name="root"/>; otherwise null. Both are Path.GetFullPath'd first.
        /// </summary>
        internal static string Sanitize(string root, string combinedPath)
        {
            string rootFull;
            string full;
            try
            {
                rootFull = Path.GetFullPath(root);
                full = Path.GetFullPath(combinedPath);
            }
            catch
            {
                return null;
            }

            // Adding one separator stops sibling folders passing: root C:\mods\a accepts
            // C:\mods\a\x.png but rejects C:\mods\ab\x.png. The root itself matches exactly, and
            // case is ignored only where the file system ignores it (Windows).
            StringComparison comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            string rootWithSep = rootFull.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (full.StartsWith(rootWithSep, comparison) ||
                string.Equals(full, rootFull, comparison))
                return full;
            return null;
        }
    }
}
