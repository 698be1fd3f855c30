/*
 * Builds the list of mod packages to install. Scan reads every package in the mods folder, removes
 * those that ModFolder marks as made for another game version, then reduces packages that share an
 * Id to one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CradleLoader.Loader.Packages;
using SemanticVersioning;

namespace CradleLoader.Preloader
{
    // Finds the mod packages, drops the ones built for another game version, and
    // keeps a single copy per id when several copies carry the same one.
    internal static class ModScanner
    {
        /// <summary>
        /// gameVersion is only passed on to ModFolder.IsForOtherGameVersion, which decides what
        /// counts as another version.
        /// </summary>
        internal static List<ModPackageRecord> Scan(string gameVersion)
        {
            var packages = ModFolder.ReadAll(ModLayout.ModsDir);
            packages.RemoveAll(package => ModFolder.IsForOtherGameVersion(package, gameVersion));
            return KeepNewestPerId(packages);
        }

        // Several packages can carry the same Id. Keeping all of them gives several
        // BepInEx plugins with one GUID, so only the newest is installed. The others
        // stay on disk.
        private static List<ModPackageRecord> KeepNewestPerId(List<ModPackageRecord> packages)
        {
            var dropped = new HashSet<ModPackageRecord>();
            // Packages without an Id are left out of grouping and always kept. Grouping ignores
            // case, so "Foo" and "foo" count as the same Id.
            foreach (var group in packages.Where(package => package.Id != null).GroupBy(package => package.Id, StringComparer.OrdinalIgnoreCase))
            {
                if (group.Count() <= 1)
                {
                    continue;
                }
                // The first package starts as the pick. A later one replaces it only if its
                // version parses and is strictly greater, or if it parses while the current pick's
                // did not. With "1.2.0", "x", "1.10.0" the pick ends on 1.10.0, and equal versions
                // keep the earlier package.
                ModPackageRecord newest = null;
                SemanticVersioning.Version newestVersion = null;
                foreach (var package in group)
                {
                    SemanticVersioning.Version.TryParse(package.Version, out var version);
                    if (newest == null || (version != null && (newestVersion == null || version > newestVersion)))
                    {
                        newest = package;
                        newestVersion = version;
                    }
                }
                foreach (var package in group.Where(package => !ReferenceEquals(package, newest)))
                {
                    dropped.Add(package);
                }
                ModPreloader.Logger.LogWarning(
                    $"Several mod packages use the Id '{newest.Id}': {string.Join(", ", group.Select(package => Path.GetFileName(package.SourcePath) + " (" + package.Version + ")"))}. " +
                    $"Using the newest, {Path.GetFileName(newest.SourcePath)}; the others are ignored.");
            }
            // When nothing is dropped the input list itself is returned; otherwise a new list
            // keeps the original order.
            return dropped.Count == 0 ? packages : packages.Where(package => !dropped.Contains(package)).ToList();
        }
    }
}
