/*
 * Runs once before plugins load. It reads the previous state record, scans plugins and packages,
 * and installs nothing when the build and running game versions differ. Otherwise it fails
 * dependency cycles, orders the remaining packages, and hashes each source. It keeps installs
 * whose hash, loader fingerprint and files still match, and reinstalls the rest. A shared owners
 * map from assembly name to package decides which package may install a given assembly; kept
 * installs claim theirs before any changed package installs. Stale directories are removed first
 * and swept again at the end, then the state is written and a summary is logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Preloader.Core.Patching;
using CradleLoader.Loader.Packages;
using Mono.Cecil;
using SemanticVersioning;

namespace CradleLoader.Preloader
{
    /// <summary>
    /// Installs the mod packages before any BepInEx plugin is loaded: unpacks them into the plugin and content folders
    /// and keeps them up to date.
    /// One failing package never interrupts the others: a broken package is reported, never installed and
    /// the rest installs normally.
    /// </summary>
    internal static class ModInstaller
    {
        /// <summary>
        /// Top-level package folders are compared case-insensitively through Is. Assemblies files
        /// are copied flat into the plugin directory, while Res and Data/&lt;module&gt; files are
        /// copied into content roots.
        /// </summary>
        private const string AssembliesFolder = "Assemblies";
        private const string ResFolder = "Res";
        private const string DataFolder = "Data";

        /// <param name="gameVersion">version of the AliceInCradle build, or null when it could not be read</param>
        /// <param name="runningVersion">version of the game actually running, or null when it could not be read</param>
        internal static void Run(string gameVersion, string runningVersion)
        {
            // Null when the state could not be read: no earlier install is reused or removed by
            // record, so every package is installed again.
            var previous = ReadPrevious();
            // Any change to this loader build, the game version or the BepInEx version changes the
            // fingerprint, which makes sameLoader false.
            var state = new ModsState
            {
                Loader = Fingerprint(gameVersion),
                GameVersion = gameVersion,
                ProcessId = Process.GetCurrentProcess().Id
            };
            // The plugin scan happens before the version check, so plugins are recorded even in a
            // session that installs no package.
            state.Plugins.AddRange(PluginScanner.Run(ModLayout.PluginsDir, ModLayout.PluginTogglesFile,
                ModLayout.ModPluginsDir, new[] {Paths.BepInExAssemblyDirectory, Paths.ManagedPath}, message => ModPreloader.Logger.LogWarning(message)));

            // Keyed by package id, case-insensitively; the first record for an id wins.
            var installs = PreviousInstalls(previous);
            // When false, every candidate reinstalls even if its hash matches, but the old records
            // still drive RemoveArtifacts below.
            var sameLoader = previous != null && previous.Loader == state.Loader;
            // The check applies only when both versions are known; if either is null, installation
            // proceeds.
            if (gameVersion != null && runningVersion != null &&
                !string.Equals(gameVersion, runningVersion, StringComparison.OrdinalIgnoreCase))
            {
                ModPreloader.Logger.LogError($"This CradleLoader build targets AliceInCradle {gameVersion}, but the game is {runningVersion}. No mod package is installed this session.");
                state.GameVersionMismatch = true;
                // An empty set makes Sweep delete every package folder under the plugin and
                // content roots, so no earlier install loads this session.
                Sweep(new HashSet<string>());
                WriteState(state);
                return;
            }

            var packages = ModScanner.Scan(gameVersion);
            state.Packages.AddRange(packages);

            // FailCycles can mark some of these packages Failed, so the list is filtered again
            // before building the graph.
            var candidates = packages.Where(p => p.State == ModRecordState.Installed).ToList();
            FailCycles(candidates);
            // The install order also decides name clashes, because the first package to claim an
            // assembly name keeps it.
            candidates = new ModDependencyGraph(candidates.Where(p => p.State == ModRecordState.Installed)).InstallOrder();

            // Built once; files in the mod plugin folder are left out, so a package's own installs
            // are not treated as external.
            var external = ExternalAssemblies();
            // Filled by kept installs in the first loop and by Install for changed packages;
            // lookups ignore case.
            var owners = new Dictionary<string, ModPackageRecord>(StringComparer.OrdinalIgnoreCase); // assembly name -> owner
            var changed = new List<ModPackageRecord>();

            foreach (var package in candidates)
            {
                string hash;
                // A hash failure fails only this package. Its Install stays null, so it is neither
                // kept nor changed, and its old install is deleted by the holding step.
                try { hash = ModSource.Hash(package.SourcePath, package.IsFolder); }
                catch (Exception exception) { Fail(package, exception); continue; }

                ModInstallRecord existing;
                // Reuse requires all four conditions: the same fingerprint, a previous install for
                // this id, an equal hash, and every recorded file still present.
                if (sameLoader && installs.TryGetValue(package.Id, out existing) && existing.Hash == hash && IsIntact(existing))
                {
                    package.Install = existing;
                    // The kept package claims its recorded assemblies by file name without
                    // extension, so later packages see those names as taken.
                    foreach (string file in existing.Assemblies) owners[Path.GetFileNameWithoutExtension(file)] = package;
                    continue;
                }

                package.Install = new ModInstallRecord {Hash = hash};
                // The new record carries only the hash; Install fills in files, directories and
                // assemblies.
                changed.Add(package);
            }

            // An unchanged package that skipped an assembly nobody else provides any more is installed again.
            // Needs a second pass, once every kept install has claimed its assemblies.
            foreach (var package in candidates.Where(p => p.Install != null && !changed.Contains(p)).ToList())
            {
                // Example: A was kept with SkippedAssemblies [Lib] because B owned Lib. If B
                // changed, B's old claim never entered owners, so Lib is unowned and A reinstalls
                // to supply it.
                if (package.Install.SkippedAssemblies.Any(name => !external.ContainsKey(name) &&
                    (!owners.TryGetValue(name, out var owner) || owner == package)))
                {
                    // The claims are released so the reinstall decides afresh which assemblies it
                    // gets, instead of holding names it may no longer install.
                    foreach (string file in package.Install.Assemblies) owners.Remove(Path.GetFileNameWithoutExtension(file));
                    package.Install = new ModInstallRecord {Hash = package.Install.Hash};
                    changed.Add(package);
                }
            }

            // These ids keep their installs; every other previous install is deleted below,
            // including ids that vanished, failed or are about to be rebuilt.
            var holding = new HashSet<string>(
                candidates.Where(p => p.Install != null && !changed.Contains(p)).Select(p => p.Id),
                StringComparer.OrdinalIgnoreCase);
            foreach (var item in installs) if (!holding.Contains(item.Key)) RemoveArtifacts(item.Key, item.Value);

            // Filtering candidates by changed keeps the install order, not the order in which
            // packages were added to changed.
            foreach (var package in candidates.Where(changed.Contains))
            {
                try
                {
                    // Install can add claims to owners before it throws.
                    Install(package, external, owners);
                    ModPreloader.Logger.LogInfo($"Installed mod package '{package.Id}' {package.Version} from {Path.GetFileName(package.SourcePath)}.");
                }
                catch (Exception exception)
                {
                    // The failed package's claims are dropped so later packages may install those
                    // names and no resolver points at deleted files.
                    foreach (string name in owners.Where(o => o.Value == package).Select(o => o.Key).ToList()) owners.Remove(name);
                    // The partial record is captured before Fail so the directories it lists can
                    // still be removed.
                    var old = package.Install;
                    Fail(package, exception);
                    // quiet avoids an extra removal message right after the error.
                    RemoveArtifacts(package.Id, old, quiet: true);
                }
            }

            // Only packages still Installed after cycle, hash and install failures keep their
            // folders.
            Sweep(new HashSet<string>(packages.Where(p => p.State == ModRecordState.Installed).Select(p => p.Id), StringComparer.OrdinalIgnoreCase));
            // The state is written even when some packages failed, together with their recorded
            // problems.
            WriteState(state);
            LogSummary(packages, changed);
        }

        /// <summary>Circular dependencies have no install order, so the packages in a loop fail instead of installing partially.</summary>
        private static void FailCycles(List<ModPackageRecord> candidates)
        {
            foreach (var cycle in new ModDependencyGraph(candidates).FindCycles())
            {
                // Every package in one cycle gets the same message listing all of the cycle's ids.
                string ids = string.Join(", ", cycle.Select(p => p.Id));
                foreach (var package in cycle)
                    package.Fail(ModRecordState.Failed, ModProblemKind.Cycle, $"Circular dependency between {ids}: these packages cannot be loaded.");
                ModPreloader.Logger.LogError($"Mod packages {ids} depend on each other in a cycle and cannot be loaded.");
            }
        }

        /// <summary>
        /// Clears the package's folders, sorts the source files by top folder, and checks every
        /// assembly in memory before writing any of them. It then writes assemblies and resources
        /// flat, generates the plugin and copies content. A ModPackageException at any step ends
        /// the install, and Run's catch deletes whatever the record lists.
        /// </summary>
        private static void Install(ModPackageRecord package, Dictionary<string, string> external,
                                    Dictionary<string, ModPackageRecord> owners)
        {
            var install = package.Install;
            string directory = ModLayout.PluginDirectoryOf(package.Id);
            // Every content root is cleared for this id, not only recorded ones, so files from an
            // install whose record was lost are removed too.
            ClearPackageDirectories(package.Id);

            using (var source = ModSource.Open(package.SourcePath, package.IsFolder))
            {
                var assemblies = new List<ModSourceFile>();
                var resources = new List<ModSourceFile>();
                var contentFiles = new List<(string Root, string Relative, ModSourceFile File)>();
                bool skippedSubfolder = false, skippedData = false;

                // Files under any other top-level folder are skipped without a warning.
                foreach (var file in source.Files())
                {
                    // Source paths use '/'. For example, "Assemblies/Foo.dll" splits into two
                    // parts and is taken, while "Assemblies/x/Foo.dll" has three parts and is
                    // ignored, with one warning per package.
                    string[] parts = file.Path.Split('/');
                    if (Is(parts[0], AssembliesFolder))
                    {
                        // Other files directly in Assemblies, such as Foo.pdb or Foo.dll.mdb,
                        // become resources copied next to the assemblies.
                        if (parts.Length == 2) (parts[1].EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? assemblies : resources).Add(file);
                        else if (!skippedSubfolder) { skippedSubfolder = true; ModPreloader.Logger.LogWarning($"Mod package '{package.Id}': subfolders of {AssembliesFolder}/ are ignored ({file.Path})."); }
                    }
                    else if (Is(parts[0], ResFolder) && parts.Length >= 2)
                    {
                        // For example, "Res/a/b.png" gets root Res and relative path "a/b.png".
                        contentFiles.Add((ResFolder, string.Join("/", parts.Skip(1)), file));
                    }
                    else if (Is(parts[0], DataFolder))
                    {
                        // For example, "Data/Mod/x.txt" gets root "Mod" and relative path "x.txt",
                        // while "Data/x.txt" has only two parts and is ignored.
                        if (parts.Length >= 3)
                        {
                            // Data/Res is a popular slip: resources go in Res/, never inside Data/.
                            if (Is(parts[1], ResFolder)) throw new ModPackageException($"{DataFolder}/{ResFolder}/ is not allowed: put resources in {ResFolder}/.");
                            contentFiles.Add((parts[1], string.Join("/", parts.Skip(2)), file));
                        }
                        else if (!skippedData) { skippedData = true; ModPreloader.Logger.LogWarning($"Mod package '{package.Id}': files directly in {DataFolder}/ are ignored, put them in {DataFolder}/<module>/ ({file.Path})."); }
                    }
                }

                // The plugin directory is recorded before anything can throw, so Run's catch can
                // still delete it.
                Directory.CreateDirectory(directory);
                install.Directories.Add(ModLayout.ToStatePath(directory));

                // The lambda reads owners at call time, so it sees claims made after the resolver
                // was created.
                var resolver = new ModAssemblyResolver(name =>
                {
                    // An assembly owned by another package resolves to its installed file, everything else to the external assemblies.
                    if (owners.TryGetValue(name, out var owner) && owner != package)
                        return Path.Combine(ModLayout.PluginDirectoryOf(owner.Id), owner.Install.Assemblies.First(a => Is(Path.GetFileNameWithoutExtension(a), name)));
                    // An unknown name maps to null.
                    return external.TryGetValue(name, out string path) ? path : null;
                });
                try
                {
                    var definitions = new List<AssemblyDefinition>();
                    var sources = new List<(string Name, ModSourceFile File, byte[] Data)>();
                    var skipped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // This name is reserved for the plugin assembly that ModPluginGenerator writes
                    // into the same directory.
                    string generatedName = ModLayout.PluginAssemblyNameOf(package.Id);
                    // First let Cecil interpret every assembly in memory, installing none of them and building no
                    // plugin: the plugin generator then only handles the assemblies that were already valid.
                    foreach (var file in assemblies)
                    {
                        string assemblyName = Path.GetFileNameWithoutExtension(file.Path);
                        if (Is(assemblyName, generatedName))
                            throw new ModPackageException($"{AssembliesFolder}/{assemblyName}.dll uses the name reserved for the generated plugin.");

                        // The bytes are read once and reused for both the Cecil read and the file
                        // write.
                        byte[] bytes = file.ReadAll();
                        // A file Cecil cannot read is queued with a null name: it is written but
                        // claims no assembly name.
                        try { definitions.Add(resolver.Read(bytes)); }
                        catch (BadImageFormatException) { sources.Add((null, file, bytes)); continue; } // not a .NET assembly: a data file beside it

                        // An assembly keeps a single definition: if its name is already installed, BepInEx could not use
                        // it anyway. External ones win; between packages the first one wins.
                        if (external.ContainsKey(assemblyName) || (owners.TryGetValue(assemblyName, out var owner) && owner != package))
                        {
                            // Skipped names go into SkippedAssemblies, so Run's second pass
                            // reinstalls the package once the clash is gone. The definition stays
                            // in definitions, which is why the entry check below is needed.
                            skipped.Add(assemblyName);
                            string already = external.ContainsKey(assemblyName) ? "an assembly that is already installed" : $"mod package '{owners[assemblyName].Id}'";
                            ModPreloader.Logger.LogWarning($"Mod package '{package.Id}': {AssembliesFolder}/{assemblyName}.dll is not installed, {already} provides an assembly with the same name.");
                        }
                        else sources.Add((assemblyName, file, bytes));
                    }

                    // The entry class may only depend on the package's own assemblies, other packages' assemblies and
                    // those of the game or BepInEx.
                    var modAssemblies = new HashSet<string>(assemblies.Select(d => Path.GetFileNameWithoutExtension(d.Path)), StringComparer.OrdinalIgnoreCase);
                    // The predicate is true only for names that are neither this package's nor
                    // claimed by any package, and that resolve into the game's managed folder or
                    // the BepInEx core folder.
                    var entry = ModEntryFinder.Find(definitions,
                        name => !modAssemblies.Contains(name) && !owners.ContainsKey(name) && IsGameOrBepInEx(external, name), package.Id, out bool unresolvedBase);
                    // Null when no entry class was found; then the skip check is bypassed and
                    // Generate receives null.
                    string entryAssemblyName = entry?.Module.Assembly.Name.Name;
                    if (entryAssemblyName != null && skipped.Contains(entryAssemblyName))
                        throw new ModPackageException($"{AssembliesFolder}/{entryAssemblyName}.dll contains the entry class, but another assembly with the same name is already installed. Rename the assembly.");

                    // Writing starts only after all the checks above have passed, so an earlier
                    // exception leaves just the empty plugin directory.
                    foreach (var (assemblyName, file, bytes) in sources)
                    {
                        string target = Path.Combine(directory, Path.GetFileName(file.Path));
                        File.WriteAllBytes(target, bytes);
                        install.Files.Add(ModLayout.ToStatePath(target));
                        if (assemblyName != null)
                        {
                            install.Assemblies.Add(Path.GetFileName(file.Path));
                            owners[assemblyName] = package;
                        }
                    }
                    foreach (var resource in resources)
                    {
                        string fileName = Path.GetFileName(resource.Path);
                        // Name.dll.mdb or Name.pdb belongs to Name.dll: it is left out together with a skipped assembly.
                        string owner = Path.GetFileNameWithoutExtension(fileName);
                        if (owner.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) owner = Path.GetFileNameWithoutExtension(owner);
                        if (skipped.Contains(owner)) continue;
                        install.Files.Add(ModLayout.ToStatePath(CopyTo(resource, Path.Combine(directory, fileName))));
                    }

                    install.SkippedAssemblies.AddRange(skipped);
                    install.Files.Add(ModLayout.ToStatePath(ModPluginGenerator.Generate(package, entry, directory)));

                    // With Hash null, Run's equality test against the next non-null computed hash
                    // fails, so this package is installed again on the following run.
                    if (unresolvedBase) install.Hash = null;
                }
                finally { resolver.Dispose(); }

                // Roots are grouped ignoring case, and the first file's spelling names the folder.
                // "Data/mods/..." and "Data/Mods/..." therefore share one target.
                foreach (var group in contentFiles.GroupBy(c => c.Root, StringComparer.OrdinalIgnoreCase))
                {
                    string target = ModLayout.ContentDirectoryOf(group.First().Root, package.Id);
                    install.Directories.Add(ModLayout.ToStatePath(target));
                    foreach (var content in group)
                    {
                        // GetFullPath resolves ".." segments, so a path such as "Res/../../x"
                        // resolves outside the target and fails IsUnder. Files copied before that
                        // point are already recorded, so they are deleted.
                        string relative = content.Relative, destination = Path.GetFullPath(Path.Combine(target, relative.Replace('/', Path.DirectorySeparatorChar)));
                        if (!ModLayout.IsUnder(destination, target)) throw new ModPackageException("Unsafe path in package: " + content.File.Path);
                        install.Files.Add(ModLayout.ToStatePath(CopyTo(content.File, destination)));
                    }
                }
            }
        }

        /// <summary>
        /// Creates any missing parent folders, overwrites an existing target, and returns the
        /// target so callers can record it.
        /// </summary>
        private static string CopyTo(ModSourceFile file, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            using (var input = file.Open())
            using (var output = File.Create(target)) input.CopyTo(output);
            return target;
        }

        /// <summary>Wiped by a game update or deleted by hand: rebuild it rather than leaving the package silently unloaded.</summary>
        private static bool IsIntact(ModInstallRecord install) =>
            install.Files.All(f => File.Exists(ModLayout.FromStatePath(f)));

        /// <summary>Removes only the directories recorded for a package, never another program's files next to them.</summary>
        private static void RemoveArtifacts(string id, ModInstallRecord install, bool quiet = false)
        {
            // Null when the package had no earlier install.
            if (install == null) return;

            bool removed = false;
            // With |=, every directory is attempted; the result is true if at least one was
            // deleted.
            foreach (var directory in install.Directories) removed |= DeleteOwnedDirectory(ModLayout.FromStatePath(directory));
            if (removed && !quiet) ModPreloader.Logger.LogInfo($"Removed the installed files of mod package '{id}'.");
        }

        /// <summary>Empties the directories a package unpacks into before reinstalling: no stale file survives the rebuild.</summary>
        private static void ClearPackageDirectories(string id)
        {
            DeleteOwnedDirectory(ModLayout.PluginDirectoryOf(id));
            // The package's previous content roots are unknown here, so every root under
            // ContentDir is checked.
            if (Directory.Exists(ModLayout.ContentDir))
                foreach (string root in Directory.GetDirectories(ModLayout.ContentDir)) DeleteOwnedDirectory(Path.Combine(root, id));
        }

        /// <summary>Removes install directories whose package is no longer installed (archive deleted, disabled, failed).</summary>
        private static void Sweep(HashSet<string> installed)
        {
            // Each subfolder of ModPluginsDir is named after a package id, and the set compares
            // ids ignoring case.
            SweepRoot(ModLayout.ModPluginsDir, installed);

            if (Directory.Exists(ModLayout.ContentDir))
                foreach (string root in Directory.GetDirectories(ModLayout.ContentDir))
                {
                    SweepRoot(root, installed);
                    // Roots left empty, such as a Data module no package uses any more, are
                    // removed too.
                    if (Directory.GetFileSystemEntries(root).Length == 0) DeleteOwnedDirectory(root);
                }
        }

        /// <summary>Every Root/&lt;package id&gt; directory is an install owned by this loader: a user's files never live there.</summary>
        private static void SweepRoot(string root, HashSet<string> installed)
        {
            if (!Directory.Exists(root)) return;
            // A root is a real folder the loader created: following a link would empty the folder it points to.
            if (IsLink(root)) { ModPreloader.Logger.LogWarning($"Skipping {root}: it is a link, not a folder created by CradleLoader."); return; }
            foreach (string directory in Directory.GetDirectories(root))
                if (!installed.Contains(Path.GetFileName(directory))) DeleteOwnedDirectory(directory);
            // Loose files directly in a root belong to no package and are always deleted; each
            // failure is only logged.
            foreach (string file in Directory.GetFiles(root))
            {
                try { File.Delete(file); }
                catch (Exception exception) { ModPreloader.Logger.LogWarning($"Could not delete {file}: {exception.Message}"); }
            }
        }

        /// <summary>Only ever deletes a directory holding the loader's files, never one outside the install directories.</summary>
        private static bool DeleteOwnedDirectory(string dir)
        {
            // A missing directory counts as not removed.
            if (!Directory.Exists(dir)) return false;
            // Every delete passes this check, so no path outside the two install roots is removed.
            if (!ModLayout.IsUnder(dir, ModLayout.ModPluginsDir) && !ModLayout.IsUnder(dir, ModLayout.ContentDir))
                { ModPreloader.Logger.LogWarning($"Refusing to delete {dir}: it is not a mod package install directory."); return false; }

            // A failure is logged and returns false, so callers carry on with the other
            // directories.
            try { DeleteTree(dir); return true; }
            catch (Exception exception) { ModPreloader.Logger.LogWarning($"Could not delete {dir}: {exception.Message}"); return false; }
        }

        /// <summary>Deletes a tree without ever following a link: another program's files are never touched.</summary>
        private static void DeleteTree(string dir)
        {
            // A linked directory is removed non-recursively, which deletes only the link and
            // leaves its target's content in place.
            if (IsLink(dir)) { Directory.Delete(dir, recursive: false); return; }
            foreach (string child in Directory.GetDirectories(dir))
            {
                if (IsLink(child)) Directory.Delete(child, recursive: false);
                else DeleteTree(child);
            }
            foreach (string file in Directory.GetFiles(dir))
            {
                // File.Delete fails on read-only files, so the attributes are reset first; links
                // are skipped so their target's attributes stay untouched.
                if (!IsLink(file)) File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }
            // The non-recursive delete works here only because every child has already been
            // removed.
            Directory.Delete(dir, recursive: false);
        }

        /// <summary>A junction, like a symlink, redirects deletion to its target.</summary>
        private static bool IsLink(string path)
        {
            // Any error while reading attributes, such as a missing path or denied access, counts
            // as not a link.
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Assemblies present outside the mod package installs: BepInEx, the game, patchers and plugins.
        /// Assemblies in the mod plugin folder are deliberately excluded: they may belong to a package and are
        /// resolved through its recorded files.
        /// </summary>
        private static Dictionary<string, string> ExternalAssemblies()
        {
            // The first path found for a name wins, so the search order sets priority: BepInEx
            // core, then Managed, then patchers, then plugins.
            var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            void Add(string dir, SearchOption option)
            {
                if (!Directory.Exists(dir)) return;
                foreach (string path in Directory.GetFiles(dir, "*.dll", option))
                {
                    string name = Path.GetFileNameWithoutExtension(path);
                    // Files under ModPluginsDir are skipped even when one of the searched folders
                    // contains it.
                    if (!ModLayout.IsUnder(path, ModLayout.ModPluginsDir) && !paths.ContainsKey(name)) paths[name] = path;
                }
            }
            Add(Paths.BepInExAssemblyDirectory, SearchOption.TopDirectoryOnly);
            Add(Paths.ManagedPath, SearchOption.TopDirectoryOnly);
            Add(Paths.PatcherPluginPath, SearchOption.AllDirectories);
            Add(Paths.PluginPath, SearchOption.AllDirectories);
            return paths;
        }

        /// <summary>Whether an external assembly belongs to the game or to BepInEx rather than to a plugin.</summary>
        private static bool IsGameOrBepInEx(Dictionary<string, string> external, string name) =>
            external.TryGetValue(name, out string path) &&
            (ModLayout.IsUnder(path, Paths.ManagedPath) || ModLayout.IsUnder(path, Paths.BepInExAssemblyDirectory));

        // --- State ---

        private static ModsState ReadPrevious()
        {
            // On failure, null means sameLoader is false and no old record drives removal; Sweep
            // still clears leftovers.
            try { return ModStateFile.Read(ModLayout.StateFile); }
            catch (Exception exception) { ModPreloader.Logger.LogWarning($"Could not read {ModLayout.StateFile}, every mod package is installed again: {exception.Message}"); return null; }
        }

        /// <summary>A package can appear twice in the state: the first record wins.</summary>
        private static Dictionary<string, ModInstallRecord> PreviousInstalls(ModsState previous)
        {
            var installs = new Dictionary<string, ModInstallRecord>(StringComparer.OrdinalIgnoreCase);
            if (previous == null) return installs;
            // Records with a null id or without an install are ignored.
            foreach (var package in previous.Packages)
                if (package.Id != null && package.Install != null && !installs.ContainsKey(package.Id))
                    installs[package.Id] = package.Install;
            return installs;
        }

        /// <summary>
        /// The module version id identifies this build of the loader assembly; ":N" writes the Guid
        /// as 32 hex digits without hyphens.
        /// </summary>
        private static string Fingerprint(string gameVersion) =>
            $"{typeof(ModInstaller).Assembly.ManifestModule.ModuleVersionId:N}|{gameVersion}|{Paths.BepInExVersion}";

        private static void WriteState(ModsState state)
        {
            // A write failure is only logged, so the next run finds no usable state and installs
            // every package again.
            try { ModStateFile.Write(ModLayout.StateFile, state); }
            catch (Exception exception) { ModPreloader.Logger.LogError($"Could not write {ModLayout.StateFile}: {exception}"); }
        }

        // --- Failure marking ---

        private static void Fail(ModPackageRecord package, Exception exception)
        {
            // Messages name the source archive or folder, not the package id.
            string name = Path.GetFileName(package.SourcePath);
            // A ModPackageException carries a message meant for the user and is logged without a
            // stack trace. Any other exception is logged in full and keeps its type name in
            // Problem.
            if (exception is ModPackageException)
            {
                package.Fail(ModRecordState.Failed, ModProblemKind.Install, exception.Message);
                ModPreloader.Logger.LogError($"Mod package '{name}' failed: {exception.Message}");
            }
            else
            {
                package.Fail(ModRecordState.Failed, ModProblemKind.Install, $"{exception.GetType().Name}: {exception.Message}");
                ModPreloader.Logger.LogError($"Mod package '{name}' failed:\n{exception}");
            }
        }

        // --- Report ---

        private static void LogSummary(List<ModPackageRecord> packages, List<ModPackageRecord> changed)
        {
            // Counts every Installed package, whether kept or installed this run.
            int ready = packages.Count(p => p.State == ModRecordState.Installed);
            int installedNow = changed.Count(p => p.State == ModRecordState.Installed);
            int disabled = packages.Count(p => p.State == ModRecordState.Disabled);
            // "Failed" covers every record that is neither Installed nor Disabled. For example, 5
            // packages with 3 Installed (1 of them changed) and 1 Disabled print "3 ready (1
            // installed or updated this time, 2 unchanged), 1 disabled, 1 failed".
            ModPreloader.Logger.LogMessage($"Mod packages: {ready} ready ({installedNow} installed or updated this time, {ready - installedNow} unchanged), {disabled} disabled, {packages.Count - ready - disabled} failed.");

            foreach (var package in packages.Where(p => p.State == ModRecordState.Invalid || p.State == ModRecordState.Failed))
                ModPreloader.Logger.LogWarning($"Mod package '{Path.GetFileName(package.SourcePath)}' is {package.State}: {package.Problem}");
        }

        /// <summary>
        /// Ordinal, case-insensitive equality, used for folder and assembly names.
        /// </summary>
        private static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
