/*
 * Turns the preloader's package records into ModPackage objects, indexes their assembly files by
 * simple name, and then follows the BepInEx chainloader through two events. Each PluginLoaded
 * whose GUID matches a pending package, and whose location lies in that package's plugin
 * directory, loads the package's assemblies and moves the package to Loaded. Finished then sorts
 * the packages still pending into Failed, Invalid or NotLoaded, looks for a dependency reason for
 * each NotLoaded one and logs a count. The handlers only see events raised after Install attaches
 * them. The lock-guarded name and path tables are shared by the resolve handler and the loading
 * path, so each file is loaded once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Unity.Mono;
using BepInEx.Unity.Mono.Bootstrap;

namespace CradleLoader.Loader.Packages;

// Installs the mod package support:
//
// - The package state written by the preloader is read and turned into the package registry.
// - A resolve handler serves the package assemblies by name from the package's plugin directory.
// - When BepInEx loads a package's plugin, the package's assemblies are loaded and the package is marked as loaded.
// - Reconciliation: after the chainloader has finished, every pending package is checked against the loaded plugins and
//   diagnosed.
internal static class ModPackageLoader
{
    /// <summary>
    /// Guards filesByName and assembliesByPath, which AssemblyResolve callbacks can reach from any
    /// thread.
    /// </summary>
    private static readonly object sync = new();
    /// <summary>
    /// Maps a case-insensitive simple assembly name to the first package and full file path that
    /// provide it. RegisterAssemblyFiles fills it once and ResolveFromPackages reads it.
    /// </summary>
    private static readonly Dictionary<string, (ModPackage Package, string File)> filesByName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Caches loaded assemblies by full path, so the resolve handler and LoadPackageAssemblies get
    /// the same Assembly object for a file instead of loading it twice.
    /// </summary>
    private static readonly Dictionary<string, Assembly> assembliesByPath = new(StringComparer.OrdinalIgnoreCase);

    internal static void Install()
    {
        ModsState state = ReadState();
        // A null state gives an empty list. Every record becomes a package, including Disabled and
        // Failed ones.
        List<ModPackage> packages = state?.Packages.Select(ToPackage).ToList() ?? [];
        // The registry must be filled before the chainloader handlers run, because OnPluginLoaded
        // and Reconcile look packages up there.
        ModPackageRegistry.SetAll(packages);
        PluginFileRegistry.Load(state);
        RegisterAssemblyFiles(packages);
        AppDomain.CurrentDomain.AssemblyResolve += ResolveFromPackages;

        // Without a chainloader no package ever leaves Pending, since only OnPluginLoaded and
        // Reconcile change states. The resolve handler stays attached.
        if (UnityChainloader.Instance == null)
        {
            Plugin.Logger.LogError("[CradleLoader] Mod packages are not tracked: the BepInEx chainloader is not available.");
            return;
        }

        UnityChainloader.Instance.PluginLoaded += OnPluginLoaded;
        UnityChainloader.Instance.Finished += OnFinished;
    }

    internal static void NotifyDataLoaded()
    {
        // Walks the packages in the order OnPluginLoaded marked them loaded. A package with no
        // plugin, or whose plugin instance is not a CLMod, is skipped.
        foreach (ModPackage package in ModPackageRegistry.Loaded)
        {
            if (package.Plugin?.Instance is CLMod mod)
                CLAPI.Errors.Guard(mod.InvokeDataLoaded, $"running OnDataLoaded of mod package {package.Id}");
        }
    }

    // The preloader's record of the packages it installed. A failure to read it leaves no packages registered.
    private static ModsState ReadState()
    {
        string path = ModLayout.StateFile;
        ModsState state;
        try
        {
            state = ModStateFile.Read(path);
        }
        catch (Exception exception)
        {
            CLAPI.Errors.Report(exception, "reading the mod package state written by CradleLoader.Preloader");
            return null;
        }

        // A null read is reported as a missing file with a hint about the preloader.
        if (state == null)
        {
            CLAPI.Errors.Report(new FileNotFoundException(
                $"{path} is missing or unreadable. Is BepInEx/patchers/CradleLoader/CradleLoader.Preloader.dll installed? " +
                "Mod packages are not loaded without it.", path),
                "reading the mod package state written by CradleLoader.Preloader");
            return null;
        }
        else if (state.ProcessId != Process.GetCurrentProcess().Id)
        {
            // A stale file is reported but still used.
            CLAPI.Errors.Report(new InvalidOperationException(
                "CradleLoader.Preloader did not run in this session (see the preloader messages in " +
                "BepInEx/LogOutput.log); the mod package list is the one from an earlier start."),
                "reading the mod package state written by CradleLoader.Preloader");
        }
        else if (state.GameVersionMismatch)
        {
            CLAPI.Errors.Report(new InvalidOperationException(
                $"CradleLoader.Preloader (built for {state.GameVersion}) decided that the game version does not match and " +
                "installed no mod package."),
                "reading the mod package state written by CradleLoader.Preloader");
        }

        // Stale and version-mismatched states are returned after being reported. Only an exception
        // or a null read discards the state.
        return state;
    }

    /// <summary>
    /// Only Installed maps to Pending, the state the chainloader handlers act on. Any record state
    /// other than the three listed becomes Invalid.
    /// </summary>
    private static ModPackage ToPackage(ModPackageRecord record)
    {
        // Name falls back to the Id, then to a display name built from the source file name. With
        // no SourcePath, the empty string is passed.
        ModPackage package = new()
        {
            Id = record.Id,
            Name = record.Name ?? record.Id ?? ModLayout.DisplayNameOf(Path.GetFileName(record.SourcePath ?? "")),
            State = record.State switch
            {
                ModRecordState.Installed => ModPackageState.Pending,
                ModRecordState.Disabled => ModPackageState.Disabled,
                ModRecordState.Failed => ModPackageState.Failed,
                _ => ModPackageState.Invalid,
            },
            Version = record.Version,
            Author = record.Author,
            Description = record.Description,
            Url = record.Url,
            GameVersion = record.GameVersion,
            Dependencies = record.Dependencies.Select(d => new ModDependency(d.Id, d.VersionRange)).ToList(),
            SourcePath = record.SourcePath,
            IsFolder = record.IsFolder,
            Enabled = record.Enabled,
            Problem = record.Problem,
            ProblemKind = record.ProblemKind,
            ProblemSubject = record.ProblemSubject,
        };

        // Only installed records with an Id get a plugin directory, fingerprint and assembly paths
        // from the record.
        if (record.State == ModRecordState.Installed && record.Id != null)
        {
            // Relative assembly names are made absolute against the plugin directory, so 'Foo.dll'
            // becomes '<dir>/Foo.dll'. A missing Install section gives an empty list.
            string directory = ModLayout.PluginDirectoryOf(record.Id);
            package.PluginDirectory = directory;
            package.InstallFingerprint = record.Install?.Hash;
            package.AssemblyFiles = record.Install?.Assemblies.Select(a => Path.Combine(directory, a)).ToList() ?? [];
        }

        return package;
    }

    // Registers the package assemblies for AppDomain.AssemblyResolve. The first package with a given assembly name wins.
    private static void RegisterAssemblyFiles(List<ModPackage> packages)
    {
        lock (sync)
        {
            foreach (ModPackage package in packages)
            {
                foreach (string file in package.AssemblyFiles)
                {
                    // Keyed by file name without extension, which is how ResolveFromPackages looks
                    // up a requested simple name. For example, '.../Foo.Core.dll' registers as
                    // 'Foo.Core'.
                    string name = Path.GetFileNameWithoutExtension(file);
                    // Later duplicates are dropped without a message, so a second package shipping
                    // the same name is resolved to the first package's file.
                    if (!filesByName.ContainsKey(name)) filesByName[name] = (package, file);
                }
            }
        }
    }

    // When BepInEx has loaded a package's plugin from the package's plugin directory: loads the package's assemblies and
    // marks the package as loaded.
    private static void OnPluginLoaded(PluginInfo info)
    {
        try
        {
            ModPackage package = ModPackageRegistry.Find(info.Metadata.GUID);
            // Plugins that are not a pending package, including ordinary BepInEx plugins, are
            // ignored.
            if (package == null || package.State != ModPackageState.Pending) return;
            // A plugin with the package's GUID but loaded from elsewhere does not claim the
            // package. Reconcile later finds it by Id and reports an IdConflict.
            if (!ModLayout.IsUnder(info.Location, package.PluginDirectory)) return;

            package.Plugin = info;
            package.Assemblies = LoadPackageAssemblies(package);
            package.State = ModPackageState.Loaded;
            ModPackageRegistry.MarkLoaded(package);
        }
        catch (Exception exception)
        {
            // An exception after Plugin was set but before State became Loaded leaves the package
            // Pending with a Plugin, which Reconcile turns into Failed.
            CLAPI.Errors.Report(exception, $"registering the loaded mod package {info?.Metadata?.GUID}");
        }
    }

    // Chainloading ended: every package still pending was not loaded by BepInEx.
    private static void OnFinished()
    {
        // Exceptions are reported here rather than thrown back into the chainloader.
        try { Reconcile(); }
        catch (Exception exception) { CLAPI.Errors.Report(exception, "checking which mod packages were loaded"); }
    }

    private static void Reconcile()
    {
        Dictionary<string, PluginInfo> plugins = UnityChainloader.Instance.Plugins; // loaded plugins by GUID
        // ToList takes a snapshot: the loop changes State, so a lazy Where would be empty
        // afterwards and the diagnosis pass would see nothing.
        List<ModPackage> pending = ModPackageRegistry.All.Where(p => p.State == ModPackageState.Pending).ToList();
        foreach (ModPackage package in pending)
        {
            // A registered plugin means that registering the package's assemblies failed.
            if (package.Plugin != null)
            {
                package.State = ModPackageState.Failed;
                SetProblem(package, ModProblemKind.Install, null, "The mod package's plugin was loaded, but registering its assemblies failed; see the log for details.");
            }
            else if (plugins.TryGetValue(package.Id, out PluginInfo owner))
            {
                // Another plugin with the same ID was loaded instead of this mod package.
                package.State = ModPackageState.Invalid;
                SetProblem(package, ModProblemKind.IdConflict, owner.Metadata.Name, $"Id '{package.Id}' is already used by the BepInEx plugin '{owner.Metadata.Name}'.");
            }
            else
            {
                package.State = ModPackageState.NotLoaded;
            }
        }

        // Diagnosis runs only after every pending package has its final state, so a dependency's
        // state named in a message is never a stale Pending.
        foreach (ModPackage package in pending.Where(p => p.State == ModPackageState.NotLoaded))
            Diagnose(package, plugins);

        // The summary covers all packages, including Disabled ones and those the preloader already
        // recorded as Failed or Invalid.
        LogSummary(ModPackageRegistry.All);
    }

    private static List<Assembly> LoadPackageAssemblies(ModPackage package)
    {
        List<Assembly> assemblies = [];
        // Files load in ordinal order of their file names, independent of the install record. For
        // example, 'B.dll' loads before 'a.dll', because uppercase sorts first ordinally.
        foreach (string path in package.AssemblyFiles.OrderBy(p => Path.GetFileName(p), StringComparer.Ordinal))
        {
            Assembly assembly;
            try { assembly = LoadFile(path); }
            catch (Exception exception)
            {
                CLAPI.Errors.Report(exception, $"loading {Path.GetFileName(path)} of mod package '{package.Id}'; that file is skipped");
                // A file that fails to load is skipped, and the package can still become Loaded
                // with fewer assemblies.
                continue;
            }

            // An assembly whose Location is outside the plugin directory is logged and left out,
            // so MarkLoaded does not map it to this package.
            if (ModLayout.IsUnder(assembly.Location, package.PluginDirectory)) assemblies.Add(assembly);
            else Plugin.Logger.LogInfo($"[CradleLoader] {Path.GetFileName(path)} of mod package '{package.Id}' is not loaded from the package: " +
                                       $"an assembly with the same name is already loaded from {assembly.Location}.");
        }
        return assemblies;
    }

    private static Assembly LoadFile(string path)
    {
        // The full path normalises the cache key, so two spellings of one path share an entry.
        string full = Path.GetFullPath(path);
        // Loading under the lock keeps a resolve callback and a package load from both calling
        // LoadFrom for the same path.
        lock (sync)
        {
            if (!assembliesByPath.TryGetValue(full, out Assembly assembly))
            {
                assembly = Assembly.LoadFrom(full);
                assembliesByPath[full] = assembly;
            }
            return assembly;
        }
    }

    /// <summary>Finds the most likely reason why the plugin was not loaded by BepInEx.</summary>
    private static void Diagnose(ModPackage package, Dictionary<string, PluginInfo> plugins)
    {
        // Dependencies are checked in declared order, and the first failing one decides the
        // problem.
        foreach (ModDependency dependency in package.Dependencies)
        {
            if (!plugins.TryGetValue(dependency.Id, out PluginInfo info))
            {
                // A dependency that is itself a package is reported with its state, for example
                // "Dependency 'x' was not loaded (Disabled)."
                ModPackage dependencyPackage = ModPackageRegistry.Find(dependency.Id);
                if (dependencyPackage != null)
                {
                    SetProblem(package, ModProblemKind.DependencyNotLoaded, dependency.Id, $"Dependency '{dependency.Id}' was not loaded ({dependencyPackage.State}).");
                    return;
                }
                SetProblem(package, ModProblemKind.MissingDependency, dependency.Id, $"Missing dependency '{dependency.Id}'.");
                return;
            }
            // A dependency without a range accepts any loaded version.
            if (dependency.VersionRange != null && !VersionSatisfies(info, dependency.VersionRange))
            {
                SetProblem(package, ModProblemKind.DependencyVersion, dependency.Id, $"Requires '{dependency.Id}' {dependency.VersionRange}, but version {info.Metadata.Version} is installed.");
                return;
            }
        }

        // No dependency problem found: BepInEx's own log states the reason.
        SetProblem(package, ModProblemKind.Other, null, "BepInEx did not load the generated plugin; see BepInEx/LogOutput.log.");
    }

    private static void SetProblem(ModPackage package, ModProblemKind kind, string subject, string problem)
    {
        package.ProblemKind = kind;
        package.ProblemSubject = subject;
        package.Problem = problem;
    }

    private static bool VersionSatisfies(PluginInfo info, string range)
    {
        // A range that fails to parse counts as satisfied, so a malformed range is never the
        // reported problem and Diagnose moves on to the next dependency.
        try { return SemanticVersioning.Range.Parse(range).IsSatisfied(info.Metadata.Version); }
        catch (Exception) { return true; }
    }

    private static void LogSummary(IReadOnlyList<ModPackage> packages)
    {
        int loaded = packages.Count(p => p.State == ModPackageState.Loaded);
        int disabled = packages.Count(p => p.State == ModPackageState.Disabled);
        // Every other state counts as not loaded: 10 packages with 6 Loaded and 1 Disabled log 3.
        Plugin.Logger.LogMessage($"[CradleLoader] Mod packages: {loaded} loaded, {disabled} disabled, {packages.Count - loaded - disabled} not loaded.");
        // Only Invalid, Failed and NotLoaded packages get a warning, which carries their recorded
        // or diagnosed problem.
        foreach (ModPackage package in packages)
            if (package.State is ModPackageState.Invalid or ModPackageState.Failed or ModPackageState.NotLoaded)
                Plugin.Logger.LogWarning($"[CradleLoader] Mod package '{Path.GetFileName(package.SourcePath)}' is {package.State}: {package.Problem}");
    }

    /// <summary>Resolves assemblies of mod packages by name from the package's plugin directory.</summary>
    /// <remarks>
    /// Only assemblies of pending or loaded packages are served.
    /// </remarks>
    private static Assembly ResolveFromPackages(object sender, ResolveEventArgs args)
    {
        try
        {
            AssemblyName wanted = new(args.Name);
            string path;
            lock (sync)
            {
                if (!filesByName.TryGetValue(wanted.Name, out var found) ||
                    found.Package.State is not (ModPackageState.Pending or ModPackageState.Loaded)) return null;
                path = found.File;
            }
            // The path is copied out under the lock, and LoadFile takes the lock again itself.
            return LoadFile(path);
        }
        catch (Exception exception)
        {
            // Errors such as a malformed name or a failed load are logged and become null, which
            // lets other resolve handlers or the runtime's default failure take over.
            Plugin.Logger.LogWarning($"[CradleLoader] Could not resolve '{args.Name}' from mod packages: {exception.Message}");
            return null;
        }
    }
}
