/*
 * Vets a mod archive and installs the packages it contains, in two steps that share a ZipAnalysis.
 * Analyze opens the archive and runs a fixed series of checks, each of which can stop the scan
 * with a note: entry count, total size, unsafe paths, then stray loader files. It then gathers
 * packages from folders holding About/About.xml and from nested .cmod files, keeps one per id, and
 * works out replacements, target file names and dependency problems. Install later writes the
 * chosen packages into the mods folder, and only if the archive is unchanged since Analyze.
 * Discard deletes the work directory that Analyze created for extracted and repacked files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Range = SemanticVersioning.Range;
using Version = SemanticVersioning.Version;

namespace CradleLoader.Loader.Packages
{
    /// <summary>
    /// Stateless; everything one archive needs between Analyze, Install and Discard travels in the
    /// ZipAnalysis, including its private work directory.
    /// </summary>
    internal static class ModZipInstaller
    {
        /// <summary>
        /// Upper bound on entries in an archive, applied both to the downloaded archive and to
        /// every nested .cmod.
        /// </summary>
        internal const int MaxEntries = 50000;

        /// <summary>
        /// 2 GiB (2,147,483,648 bytes), the budget for summed uncompressed entry sizes and for the
        /// bytes actually copied by CopyWithin.
        /// </summary>
        internal const long MaxTotalBytes = 2L * 1024 * 1024 * 1024;

        /// <summary>
        /// Relative path that marks a package root; matched case-insensitively and always with
        /// forward slashes.
        /// </summary>
        private const string ManifestPath = "About/About.xml";

        /// <summary>
        /// 80 KiB chunk size for CopyWithin, which checks its byte budget once per chunk.
        /// </summary>
        private const int CopyBufferSize = 81920;

        /// <summary>
        /// File names that stop the scan when found outside every package root, matched on the last
        /// path segment without regard to case.
        /// </summary>
        private static readonly string[] LoaderFileNames =
        {
            "CradleLoader.dll", "CradleLoader.Preloader.dll", "BepInEx.Core.dll",
            "BepInEx.Preloader.Core.dll", "BepInEx.Unity.Mono.dll", "BepInEx.Unity.Mono.Preloader.dll",
            "winhttp.dll", "doorstop_config.ini", ".doorstop_version"
        };

        /// <summary>
        /// Never throws: every failure becomes a ZipNote, and the caller reads Packages and Notes
        /// from the returned analysis. loadedVersions may be null; the other collections are
        /// enumerated and must not be.
        /// </summary>
        internal static ZipAnalysis Analyze(string zipPath, string gameVersion, string modsDir,
            string tempDir, ICollection<string> loadedGuids, ICollection<string> pluginGuids,
            IReadOnlyDictionary<string, string> loadedVersions = null)
        {
            var analysis = new ZipAnalysis {ZipPath = zipPath};
            var fileName = Path.GetFileName(zipPath);
            try
            {
                // A timestamp plus 8 hex digits of a new GUID, so two analyses started in the same
                // second still get separate directories.
                analysis.WorkDir = Path.Combine(tempDir,
                    DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" +
                    Guid.NewGuid().ToString("N").Substring(0, 8));
                // Clears leftovers under tempDir before the new directory exists, so this
                // analysis's own directory is never among those deleted.
                RemoveOldWorkDirs(tempDir);
                Directory.CreateDirectory(analysis.WorkDir);

                var info = new FileInfo(zipPath);
                // Length and write time are recorded here so that Install can refuse to act on a
                // file that was replaced or modified after the checks ran.
                analysis.ZipLength = info.Length;
                analysis.ZipWriteTimeUtc = info.LastWriteTimeUtc;

                FileStream stream = null;
                ZipArchive zip;
                try
                {
                    stream = File.OpenRead(zipPath);
                    zip = new ZipArchive(stream, ZipArchiveMode.Read, false, Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    // The ZipArchive constructor can fail after the file is open, and at that
                    // point nothing else owns the stream, so it is closed here.
                    stream?.Dispose();
                    analysis.Notes.Add(new ZipNote(ZipNoteKind.NotAZip, fileName, ex.Message));
                    return analysis;
                }

                using (stream)
                using (zip)
                    ScanZip(analysis, zip, gameVersion, modsDir, loadedGuids, pluginGuids, loadedVersions);
            }
            catch (Exception ex)
            {
                // Catches failures outside the zip open as well, such as an unreadable temp folder
                // or a missing file, and reports them the same way.
                analysis.Notes.Add(new ZipNote(ZipNoteKind.NotAZip, fileName, ex.Message));
            }

            return analysis;
        }

        /// <summary>
        /// Needs an analysis from Analyze and runs before Discard, because nested packages are
        /// installed from files in its work directory. Each package succeeds or fails on its own,
        /// and a failure only adds an entry to Failed.
        /// </summary>
        internal static ZipInstallResult Install(ZipAnalysis analysis, string modsDir)
        {
            var result = new ZipInstallResult();
            if (analysis == null)
                return result;

            try
            {
                // If the mods folder cannot be created, nothing can be installed, so every package
                // is marked failed with the same message.
                Directory.CreateDirectory(modsDir);
            }
            catch (Exception ex)
            {
                foreach (var package in analysis.Packages)
                    result.Failed.Add((package, ex.Message));
                return result;
            }

            // Length and UTC write time must both still match. If the file cannot be read at all,
            // that also counts as changed.
            if (!ZipUnchanged(analysis))
            {
                foreach (var package in analysis.Packages)
                    result.Failed.Add((package, "The file changed after it was checked. Install it again."));
                return result;
            }

            foreach (var package in analysis.Packages)
            {
                try
                {
                    InstallPackage(analysis, package, modsDir, result);
                }
                catch (Exception ex)
                {
                    result.Failed.Add((package, ex.Message));
                }
            }

            return result;
        }

        /// <summary>
        /// Errors are swallowed, because leftover work directories are removed anyway by the next
        /// Analyze call.
        /// </summary>
        internal static void Discard(ZipAnalysis analysis)
        {
            if (analysis == null || string.IsNullOrEmpty(analysis.WorkDir))
                return;
            try
            {
                if (Directory.Exists(analysis.WorkDir))
                    Directory.Delete(analysis.WorkDir, true);
            }
            catch (Exception)
            {
            }
        }

        private static bool ZipUnchanged(ZipAnalysis analysis)
        {
            try
            {
                var info = new FileInfo(analysis.ZipPath);
                return info.Length == analysis.ZipLength && info.LastWriteTimeUtc == analysis.ZipWriteTimeUtc;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Each guard below returns as soon as it adds its note, so at most one of TooLarge,
        /// UnsafePath or LoaderFiles is reported, and no packages are added after it.
        /// </summary>
        private static void ScanZip(ZipAnalysis analysis, ZipArchive zip, string gameVersion, string modsDir,
            ICollection<string> loadedGuids, ICollection<string> pluginGuids,
            IReadOnlyDictionary<string, string> loadedVersions)
        {
            var fileName = Path.GetFileName(analysis.ZipPath);

            if (zip.Entries.Count > MaxEntries)
            {
                analysis.Notes.Add(new ZipNote(ZipNoteKind.TooLarge, fileName));
                return;
            }

            long total = 0;
            foreach (var entry in zip.Entries)
            {
                // Subtracting from the limit, rather than adding to total, avoids overflow. For
                // example, with 2,000,000,000 bytes counted, an entry of 200,000,000 exceeds the
                // 147,483,648 still allowed, and the scan stops.
                if (entry.Length > MaxTotalBytes - total)
                {
                    analysis.Notes.Add(new ZipNote(ZipNoteKind.TooLarge, fileName));
                    return;
                }

                total += entry.Length;
            }

            var items = new List<(string Name, ZipArchiveEntry Entry)>();
            foreach (var entry in zip.Entries)
            {
                // Backslashes are normalised so that every later prefix and suffix test works on
                // '/' paths. Names ending in '/' are directory entries and carry no data.
                var name = entry.FullName.Replace('\\', '/');
                if (!name.EndsWith("/", StringComparison.Ordinal))
                    items.Add((name, entry));
            }

            foreach (var item in items)
            {
                // Rejects absolute paths, anything with a colon (drive letters and similar), and
                // any ".." segment. Only whole segments count, so "a..b" passes.
                if (item.Name.StartsWith("/", StringComparison.Ordinal) ||
                    item.Name.Contains(':') ||
                    item.Name.Split('/').Contains(".."))
                {
                    analysis.Notes.Add(new ZipNote(ZipNoteKind.UnsafePath, item.Name));
                    return;
                }
            }

            // Roots end in '/' or are empty, and an empty root puts every entry under it. In that
            // case no loader, .cmod or .dll check below ever applies.
            var roots = FindRoots(items);

            foreach (var item in items)
            {
                if (IsUnderAny(item.Name, roots))
                    continue;
                // Files inside a package root are exempt, so a package may ship a file with one of
                // these names.
                if (LoaderFileNames.Any(n => string.Equals(n, LastSegment(item.Name),
                        StringComparison.OrdinalIgnoreCase)))
                {
                    analysis.Notes.Add(new ZipNote(ZipNoteKind.LoaderFiles, item.Name));
                    return;
                }
            }

            // .cmod files outside every root become nested packages, and are read one by one
            // further down.
            var packageFiles = items.Where(x => !IsUnderAny(x.Name, roots) &&
                                                x.Name.EndsWith(".cmod", StringComparison.OrdinalIgnoreCase)).ToList();
            var looseAssemblies = items.Where(x => !IsUnderAny(x.Name, roots) &&
                                                   x.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Loose .dll files do not stop the scan; the note carries the first name found and the
            // total count.
            if (looseAssemblies.Count > 0)
                analysis.Notes.Add(new ZipNote(ZipNoteKind.LooseAssembly, looseAssemblies[0].Name,
                    looseAssemblies.Count.ToString()));

            var candidates = new List<ZipPackage>();
            foreach (var root in roots)
            {
                var package = ReadRootPackage(analysis, items, root);
                if (package != null)
                    candidates.Add(package);
            }

            for (var i = 0; i < packageFiles.Count; i++)
            {
                // The 1-based index names the extracted copy (1.cmod, 2.cmod, ...), so nested
                // packages never overwrite each other in the work directory.
                var package = ReadNestedPackage(analysis, packageFiles[i], i + 1);
                if (package != null)
                    candidates.Add(package);
            }

            var valid = new List<ZipPackage>();
            foreach (var package in candidates)
            {
                // A package is filtered only when both the game version and the package's game
                // version are known and they differ. A null on either side keeps the package.
                if (gameVersion != null && package.GameVersion != null &&
                    !string.Equals(package.GameVersion, gameVersion, StringComparison.OrdinalIgnoreCase))
                    analysis.Notes.Add(new ZipNote(ZipNoteKind.OtherGameVersion, package.Id, package.GameVersion));
                else
                    valid.Add(package);
            }

            var selected = new List<ZipPackage>();
            foreach (var group in valid.GroupBy(p => p.Id, StringComparer.OrdinalIgnoreCase))
            {
                // Ids are grouped without regard to case. The highest version wins; on a tie the
                // lowest ordinal Location wins, so the choice does not depend on entry order. The
                // losers are each reported as DuplicateId.
                var best = group.Aggregate((x, y) => IsBetter(y, x) ? y : x);
                selected.Add(best);
                foreach (var duplicate in group.Where(p => !ReferenceEquals(p, best)))
                    analysis.Notes.Add(new ZipNote(ZipNoteKind.DuplicateId, duplicate.Id, duplicate.Location));
            }

            var existing = ModFolder.ReadAll(modsDir);
            var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var package in selected)
            {
                // Every installed copy with the same id is scheduled for removal, unless it
                // targets another game version. Only the newest one decides OldVersion and whether
                // this is New, Update, Downgrade or Reinstall.
                var matching = existing
                    .Where(p => string.Equals(p.Id, package.Id, StringComparison.OrdinalIgnoreCase) &&
                                !ModFolder.IsForOtherGameVersion(p, gameVersion))
                    .ToList();
                foreach (var old in matching)
                    package.Replaces.Add(old.SourcePath);

                var newest = matching.Count == 0
                    ? null
                    : matching.Aggregate((x, y) => CompareVersions(y.Version, x.Version) > 0 ? y : x);
                package.OldVersion = newest != null ? newest.Version : null;
                package.Action = newest == null
                    ? ZipPackageAction.New
                    : ActionFor(package.Version, newest.Version);

                package.TargetFileName = ChooseTargetFileName(modsDir, package, reserved);
                // reserved holds the names already claimed by earlier packages in this archive, so
                // two packages never get the same target. A package with no free name is reported
                // and then dropped below.
                if (package.TargetFileName == null)
                    analysis.Notes.Add(new ZipNote(ZipNoteKind.InvalidPackage,
                        package.Location.Length == 0 ? fileName : package.Location,
                        "No free file name in the Mods folder (tried " + package.Id + ".cmod to " + package.Id + "-" +
                        package.Version + "-99.cmod)."));
                else
                    reserved.Add(package.TargetFileName);
            }

            selected.RemoveAll(package => package.TargetFileName == null);

            // Maps each known id to its version, or to null when only presence is known. Sources
            // are layered so that later ones overwrite earlier ones: loaded and plugin ids, then
            // loadedVersions, then enabled installed mods, then the packages in this archive.
            var knownGuids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var guid in loadedGuids.Concat(pluginGuids))
            {
                if (guid != null)
                    knownGuids[guid] = null;
            }

            if (loadedVersions != null)
            {
                foreach (var pair in loadedVersions)
                    knownGuids[pair.Key] = pair.Value;
            }

            var installed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var record in existing)
            {
                // Disabled mods and mods for another game version do not satisfy dependencies.
                // When several copies share an id, the highest version is kept.
                if (!record.Enabled || record.Id == null || ModFolder.IsForOtherGameVersion(record, gameVersion))
                    continue;
                string prev;
                if (!installed.TryGetValue(record.Id, out prev) || CompareVersions(record.Version, prev) > 0)
                    installed[record.Id] = record.Version;
            }

            foreach (var pair in installed)
                knownGuids[pair.Key] = pair.Value;
            // Packages in the same archive satisfy each other's dependencies, at the version they
            // are about to install.
            foreach (var package in selected)
                knownGuids[package.Id] = package.Version;

            foreach (var package in selected)
            {
                foreach (var dependency in package.Dependencies)
                {
                    var entry = dependency.VersionRange == null
                        ? dependency.Id
                        : dependency.Id + " (" + dependency.VersionRange + ")";
                    string installedVersion;
                    // An unknown id counts as missing. A known id whose version is null is never
                    // reported as outdated, because there is no version to test against the range.
                    if (!knownGuids.TryGetValue(dependency.Id, out installedVersion))
                    {
                        package.MissingDependencies.Add(entry);
                    }
                    else if (dependency.VersionRange != null && installedVersion != null &&
                             !VersionSatisfies(installedVersion, dependency.VersionRange))
                    {
                        package.OutdatedDependencies.Add((entry, installedVersion));
                    }
                }

                package.ConflictsWithPlugin = ContainsGuid(pluginGuids, package.Id);
            }

            // Results are sorted by id without regard to case, giving a stable display order.
            analysis.Packages.AddRange(selected.OrderBy(p => p.Id, StringComparer.OrdinalIgnoreCase));

            // NoPackage is added only when nothing else explains an empty result, such as a
            // rejected version or an invalid manifest.
            if (analysis.Packages.Count == 0 && analysis.Notes.Count == 0)
                analysis.Notes.Add(new ZipNote(ZipNoteKind.NoPackage, fileName));
        }

        /// <summary>
        /// Returns the prefixes, ending in '/' or empty, of folders that hold About/About.xml,
        /// keeping only the outermost ones. For example, "Mod/About/About.xml" gives "Mod/". A name
        /// like "xAbout/About.xml" is rejected, because its prefix "x" does not end in '/'.
        /// </summary>
        private static List<string> FindRoots(
            List<(string Name, ZipArchiveEntry Entry)> items)
        {
            var manifests = new List<string>();
            foreach (var item in items)
            {
                if (!item.Name.EndsWith(ManifestPath, StringComparison.OrdinalIgnoreCase))
                    continue;
                var root = item.Name.Substring(0, item.Name.Length - ManifestPath.Length);
                if (root.Length == 0 || root.EndsWith("/", StringComparison.Ordinal))
                    manifests.Add(root);
            }

            var result = new List<string>();
            // Shorter roots are processed first, so a root nested inside a kept one is dropped.
            // With "A/" and "A/B/", only "A/" remains, and A/B stays part of package A.
            foreach (var root in manifests.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(r => r.Length))
            {
                if (!result.Any(k => IsUnder(root, k)))
                    result.Add(root);
            }

            return result;
        }

        /// <summary>
        /// Returns null after adding a note whenever the package cannot be used. The note names the
        /// archive file when the manifest sits at the top level.
        /// </summary>
        private static ZipPackage ReadRootPackage(ZipAnalysis analysis,
            List<(string Name, ZipArchiveEntry Entry)> items, string root)
        {
            var name = root.Length == 0 ? Path.GetFileName(analysis.ZipPath) : root;

            // U+FFFD is the replacement character that UTF-8 decoding puts in place of invalid
            // bytes. Such a name cannot be trusted to repack correctly, so the whole package is
            // rejected.
            if (items.Any(i => IsUnder(i.Name, root) && i.Name.IndexOf('\uFFFD') >= 0))
            {
                analysis.Notes.Add(new ZipNote(ZipNoteKind.InvalidPackage, name,
                    "A file name is not valid UTF-8. Re-pack the package with UTF-8 file names (for example with 7-Zip)."));
                return null;
            }

            // The root was derived from this very entry's name in FindRoots, and the match ignores
            // case, so First always finds it.
            var manifestEntry = items.First(i => string.Equals(i.Name, root + ManifestPath,
                StringComparison.OrdinalIgnoreCase)).Entry;

            var record = new ModPackageRecord {SourcePath = analysis.ZipPath};
            try
            {
                using (var stream = manifestEntry.Open())
                    ModManifest.Load(stream, record);
            }
            catch (ModPackageException ex)
            {
                // Package exceptions are shown as they are; any other error is prefixed with the
                // manifest path to say where it happened.
                analysis.Notes.Add(new ZipNote(ZipNoteKind.InvalidPackage, name, ex.Message));
                return null;
            }
            catch (Exception ex)
            {
                analysis.Notes.Add(new ZipNote(ZipNoteKind.InvalidPackage, name,
                    ManifestPath + ": " + ex.Message));
                return null;
            }

            var package = PackageFrom(record);
            package.Location = root;
            package.SourceRoot = root;
            package.WholeFile = root.Length == 0;
            // A package has code when it has any .dll under its own Assemblies folder.
            var assemblies = root + "Assemblies/";
            package.HasCode = items.Any(i => IsUnder(i.Name, assemblies) &&
                                             i.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
            return package;
        }

        /// <summary>
        /// Extracts the nested .cmod to the work directory, then reads its manifest there. On
        /// success, that extracted file is what Install moves into place.
        /// </summary>
        private static ZipPackage ReadNestedPackage(ZipAnalysis analysis, (string Name, ZipArchiveEntry Entry) item,
            int index)
        {
            var path = Path.Combine(analysis.WorkDir, index + ".cmod");
            try
            {
                long bytes = 0;
                bool ok;
                // The copy counts decompressed bytes as they are written, instead of trusting the
                // declared entry length, and stops at MaxTotalBytes.
                using (var input = item.Entry.Open())
                using (var output = File.Create(path))
                    ok = CopyWithin(input, output, ref bytes);
                if (!ok)
                {
                    TryDeleteFile(path);
                    analysis.Notes.Add(new ZipNote(ZipNoteKind.TooLarge, item.Name));
                    return null;
                }
            }
            catch (Exception ex)
            {
                analysis.Notes.Add(new ZipNote(ZipNoteKind.InvalidPackage, item.Name, ex.Message));
                return null;
            }

            // The extracted file is a zip in its own right, so its entry count and declared sizes
            // are held to the same limits as the outer archive.
            if (!NestedWithinLimits(path))
            {
                TryDeleteFile(path);
                analysis.Notes.Add(new ZipNote(ZipNoteKind.TooLarge, item.Name));
                return null;
            }

            var record = new ModPackageRecord {SourcePath = path};
            bool hasCode;
            try
            {
                using (var source = ModSource.Open(path, false))
                using (var stream = source.OpenManifest())
                {
                    // A nested package without a manifest is rejected. The note is added before
                    // returning from inside the using blocks, so both handles are still closed.
                    if (stream == null)
                    {
                        analysis.Notes.Add(new ZipNote(ZipNoteKind.InvalidPackage, item.Name,
                            ManifestPath + " not found."));
                        return null;
                    }

                    ModManifest.Load(stream, record);
                    hasCode = source.Files().Any(f =>
                        f.Path.StartsWith("Assemblies/", StringComparison.OrdinalIgnoreCase) &&
                        f.Path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
                }
            }
            catch (ModPackageException ex)
            {
                analysis.Notes.Add(new ZipNote(ZipNoteKind.InvalidPackage, item.Name, ex.Message));
                return null;
            }
            catch (Exception ex)
            {
                analysis.Notes.Add(new ZipNote(ZipNoteKind.InvalidPackage, item.Name,
                    ManifestPath + ": " + ex.Message));
                return null;
            }

            var package = PackageFrom(record);
            package.Location = item.Name;
            package.ExtractedFile = path;
            package.HasCode = hasCode;
            return package;
        }

        /// <summary>
        /// Copies only the manifest fields; the caller then sets Location and the fields that say
        /// where the package comes from.
        /// </summary>
        private static ZipPackage PackageFrom(ModPackageRecord record)
        {
            var package = new ZipPackage
            {
                Id = record.Id, Name = record.Name, Version = record.Version, Author = record.Author,
                Description = record.Description, GameVersion = record.GameVersion
            };
            package.Dependencies.AddRange(record.Dependencies);
            return package;
        }

        /// <summary>
        /// True when x should be kept over y: a higher version wins, and equal versions fall back
        /// to the ordinal order of Location.
        /// </summary>
        private static bool IsBetter(ZipPackage x, ZipPackage y)
        {
            var byVersion = CompareVersions(x.Version, y.Version);
            if (byVersion == 0)
                return string.CompareOrdinal(x.Location, y.Location) < 0;
            return byVersion > 0;
        }

        /// <summary>
        /// A version that parses ranks above one that does not, and two unparsable versions compare
        /// equal. For example, "1.2.0" against null gives 1.
        /// </summary>
        private static int CompareVersions(string x, string y)
        {
            Version vx, vy;
            var parsedX = TryParseVersion(x, out vx);
            var parsedY = TryParseVersion(y, out vy);
            if (parsedX && parsedY)
                return vx.CompareTo(vy);
            if (parsedX != parsedY)
                return parsedX ? 1 : -1;
            return 0;
        }

        private static bool TryParseVersion(string text, out Version version)
        {
            version = null;
            // Null is treated as unparsable, not as an error.
            return text != null && Version.TryParse(text, out version);
        }

        /// <summary>
        /// If either version cannot be parsed the direction is unknown, and the result defaults to
        /// Update.
        /// </summary>
        private static ZipPackageAction ActionFor(string newVersion, string oldVersion)
        {
            Version vn, vo;
            if (!TryParseVersion(newVersion, out vn) || !TryParseVersion(oldVersion, out vo))
                return ZipPackageAction.Update;

            var comparison = vn.CompareTo(vo);
            if (comparison > 0)
                return ZipPackageAction.Update;
            if (comparison < 0)
                return ZipPackageAction.Downgrade;
            return ZipPackageAction.Reinstall;
        }

        /// <summary>
        /// Tries up to 100 names in a fixed order. For id "foo" at version "1.0": foo.cmod, then
        /// foo-1.0.cmod, then foo-1.0-2.cmod up to foo-1.0-99.cmod. Returns null when every one is
        /// taken.
        /// </summary>
        private static string ChooseTargetFileName(string modsDir, ZipPackage package, HashSet<string> reserved)
        {
            var candidates = new List<string>
            {
                package.Id + ".cmod", package.Id + "-" + package.Version + ".cmod"
            };
            for (var i = 2; i <= 99; i++)
                candidates.Add(package.Id + "-" + package.Version + "-" + i + ".cmod");

            foreach (var name in candidates)
            {
                if (!reserved.Contains(name) && IsFreeName(modsDir, name, package.Replaces))
                    return name;
            }

            return null;
        }

        /// <summary>
        /// A path this package will replace counts as free, so a reinstall can reuse its own old
        /// name. Otherwise the name must exist neither as a file nor as a folder. Paths are
        /// compared in full form, without regard to case.
        /// </summary>
        private static bool IsFreeName(string modsDir, string name, List<string> replaces)
        {
            var full = Path.GetFullPath(Path.Combine(modsDir, name));
            if (replaces.Any(r => string.Equals(Path.GetFullPath(r), full, StringComparison.OrdinalIgnoreCase)))
                return true;
            return !File.Exists(full) && !Directory.Exists(full);
        }

        private static bool VersionSatisfies(string version, string range)
        {
            try
            {
                // If either the version or the range cannot be parsed, the dependency counts as
                // satisfied, so no outdated report is produced.
                return Range.Parse(range, false).IsSatisfied(Version.Parse(version, false), false);
            }
            catch (Exception)
            {
                return true;
            }
        }

        private static bool ContainsGuid(ICollection<string> guids, string id)
        {
            foreach (var guid in guids)
            {
                if (string.Equals(guid, id, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A plain prefix test that ignores case. Roots end in '/' or are empty, so "A/" does not
        /// match "AB/x", while the empty root matches every name.
        /// </summary>
        private static bool IsUnder(string name, string root)
        {
            return name.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsUnderAny(string name, List<string> roots)
        {
            return roots.Any(r => IsUnder(name, r));
        }

        private static string LastSegment(string name)
        {
            var slash = name.LastIndexOf('/');
            // With no slash, LastIndexOf gives -1, and the whole name is returned.
            return name.Substring(slash + 1);
        }

        private static bool NestedWithinLimits(string path)
        {
            try
            {
                using (var stream = File.OpenRead(path))
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, false, Encoding.UTF8))
                {
                    if (zip.Entries.Count > MaxEntries)
                        return false;
                    long total = 0;
                    foreach (var entry in zip.Entries)
                    {
                        if (entry.Length > MaxTotalBytes - total)
                            return false;
                        total += entry.Length;
                    }

                    return true;
                }
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// total is passed by reference, so several copies can share one budget, as in
        /// RepackSubfolder. The check runs before writing, so the chunk that crosses the limit is
        /// never written. For example, with 2,147,450,000 bytes counted, a further 81,920-byte read
        /// returns false.
        /// </summary>
        private static bool CopyWithin(Stream input, Stream output, ref long total)
        {
            var buffer = new byte[CopyBufferSize];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += read;
                if (total > MaxTotalBytes)
                    return false;
                output.Write(buffer, 0, read);
            }

            return true;
        }

        /// <summary>
        /// Deletes every subdirectory of tempDir. Folders that are in use or otherwise locked are
        /// skipped without a note.
        /// </summary>
        private static void RemoveOldWorkDirs(string tempDir)
        {
            string[] dirs;
            try
            {
                dirs = Directory.GetDirectories(tempDir);
            }
            catch (Exception)
            {
                return;
            }

            foreach (var dir in dirs)
            {
                try
                {
                    Directory.Delete(dir, true);
                }
                catch (Exception)
                {
                }
            }
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stages the package next to the target under a ".installing" name, then moves it into
        /// place. After that it removes the copies being replaced. Failures that remove nothing are
        /// listed in NotRemoved and do not fail the install.
        /// </summary>
        private static void InstallPackage(ZipAnalysis analysis, ZipPackage package, string modsDir,
            ZipInstallResult result)
        {
            var source = PrepareFile(analysis, package);
            var target = Path.Combine(modsDir, package.TargetFileName);
            var staged = target + ".installing";

            try
            {
                // Clears any staged file left over from an earlier attempt, since File.Move fails
                // when its destination exists.
                TryDeleteFile(staged);
                File.Move(source, staged);
                if (File.Exists(target))
                {
                    // A null backup path means the old file is overwritten in one step, with no
                    // copy kept.
                    File.Replace(staged, target, null);
                }
                else if (Directory.Exists(target))
                {
                    // A folder with the target's name cannot be overwritten by a file. It is
                    // renamed aside under a name starting with '.' and ending in 8 random hex
                    // digits, then removed once the new file is in place.
                    var old = Path.Combine(modsDir, "." + Path.GetFileName(target) + ".old-" +
                                                    Guid.NewGuid().ToString("N").Substring(0, 8));
                    Directory.Move(target, old);
                    try
                    {
                        File.Move(staged, target);
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // Puts the old folder back if the new file could not be moved in. If
                            // that also fails, the error says where the old folder now is.
                            Directory.Move(old, target);
                        }
                        catch (Exception move)
                        {
                            throw new IOException(ex.Message + " The old package could not be moved back (" +
                                                  move.Message + "); it is now at " + old + ".", ex);
                        }

                        throw;
                    }

                    try
                    {
                        Directory.Delete(old, true);
                    }
                    catch (Exception ex)
                    {
                        result.NotRemoved.Add((old, ex.Message));
                    }
                }
                else
                {
                    File.Move(staged, target);
                }
            }
            finally
            {
                // Runs whether or not the move succeeded. After a successful move the staged path
                // no longer exists, so this only removes failed leftovers.
                TryDeleteFile(staged);
            }

            var installedPath = Path.GetFullPath(target);
            foreach (var replaced in package.Replaces)
            {
                try
                {
                    // When a replaced copy has the same path as the new target, it was already
                    // overwritten above and must not be deleted.
                    if (string.Equals(Path.GetFullPath(replaced), installedPath, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (Directory.Exists(replaced))
                        Directory.Delete(replaced, true);
                    else if (File.Exists(replaced))
                        File.Delete(replaced);
                }
                catch (Exception ex)
                {
                    result.NotRemoved.Add((replaced, ex.Message));
                }
            }

            // Reached only after the file is in place. Removal problems above never prevent this.
            result.Installed.Add(package);
        }

        /// <summary>
        /// Returns a file in the work directory that InstallPackage may move away. The whole
        /// archive is copied rather than moved, so the downloaded file stays. A nested package's
        /// extracted file is used as is, and a subfolder is repacked.
        /// </summary>
        private static string PrepareFile(ZipAnalysis analysis, ZipPackage package)
        {
            if (package.WholeFile)
            {
                var copy = NewTempPath(analysis);
                File.Copy(analysis.ZipPath, copy);
                return copy;
            }

            if (package.ExtractedFile != null)
                return package.ExtractedFile;

            var temp = NewTempPath(analysis);
            RepackSubfolder(analysis.ZipPath, package.SourceRoot, temp);
            return temp;
        }

        /// <summary>
        /// Writes a new zip holding only the entries under root, with the root prefix removed, so
        /// the manifest sits at About/About.xml. Directory entries are skipped, and all entries
        /// share one byte budget.
        /// </summary>
        private static void RepackSubfolder(string zipPath, string root, string temp)
        {
            long total = 0;
            using (var input = File.OpenRead(zipPath))
            using (var source = new ZipArchive(input, ZipArchiveMode.Read, false, Encoding.UTF8))
            using (var output = File.Create(temp))
            using (var target = new ZipArchive(output, ZipArchiveMode.Create, false, Encoding.UTF8))
            {
                foreach (var entry in source.Entries)
                {
                    var name = entry.FullName.Replace('\\', '/');
                    if (name.EndsWith("/", StringComparison.Ordinal) || !IsUnder(name, root))
                        continue;
                    var copied = target.CreateEntry(name.Substring(root.Length), CompressionLevel.Optimal);
                    using (var stream = entry.Open())
                    using (var dest = copied.Open())
                    {
                        // Exceeding the budget throws. Install catches the exception and reports
                        // the package as failed.
                        if (!CopyWithin(stream, dest, ref total))
                            throw new InvalidDataException("The package is too large.");
                    }
                }
            }
        }

        private static string NewTempPath(ZipAnalysis analysis)
        {
            // A GUID name keeps repeated calls for different packages from colliding in the shared
            // work directory.
            return Path.Combine(analysis.WorkDir, Guid.NewGuid().ToString("N") + ".cmod");
        }
    }
}
