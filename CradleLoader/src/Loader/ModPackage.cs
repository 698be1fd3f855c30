/*
 * Defines the public description of a discovered mod package and ModulesAPI, which answers other
 * mods' queries by reading the BepInEx chainloader's plugin table and ModPackageRegistry each time
 * it is called. ModPackage setters are internal, so only loader code fills them, and its list
 * properties default to empty arrays rather than null. ModIdOf and ModNameOf resolve an assembly
 * through its package first and through loaded plugin instances second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.Mono.Bootstrap;
using CradleLoader.Loader.Packages;

namespace CradleLoader.Loader
{
    /// <summary>
    /// Public description of one discovered mod package.
    /// </summary>
    public sealed class ModPackage
    {
        /// <summary>
        /// Internal constructor, so packages come only from loader code and reach other mods
        /// through the registry.
        /// </summary>
        internal ModPackage() { }

        /// <summary>Package id.</summary>
        public string Id { get; internal set; }

        /// <summary>Display name.</summary>
        public string Name { get; internal set; }

        /// <summary>Version string from metadata.</summary>
        public string Version { get; internal set; }

        /// <summary>Author from metadata, or null when absent.</summary>
        public string Author { get; internal set; }

        /// <summary>Free-text description, or null when absent.</summary>
        public string Description { get; internal set; }

        /// <summary>Homepage from metadata, or null when absent.</summary>
        public string Url { get; internal set; }

        /// <summary>Hard dependencies declared by the package.</summary>
        public IReadOnlyList<ModDependency> Dependencies { get; internal set; } = Array.Empty<ModDependency>();

        /// <summary>Loaded assemblies of this package.</summary>
        public IReadOnlyList<Assembly> Assemblies { get; internal set; } = Array.Empty<Assembly>();
        /// <summary>
        /// Defaults to empty like the public lists, so it can be enumerated without a null check.
        /// </summary>
        internal IReadOnlyList<string> AssemblyFiles { get; set; } = Array.Empty<string>();

        public string GameVersion { get; internal set; }

        /// <summary>Path of the package's file or folder.</summary>
        public string SourcePath { get; internal set; }

        /// <summary>True when SourcePath is a directory.</summary>
        public bool IsFolder { get; internal set; }

        public string InstallFingerprint { get; internal set; }

        /// <summary>Whether the package is enabled.</summary>
        public bool Enabled { get; internal set; }

        /// <summary>What discovery made of this entry.</summary>
        public ModPackageState State { get; internal set; }

        /// <summary>Reason the package was refused or unreadable, or null otherwise.</summary>
        public string Problem { get; internal set; }
        internal ModProblemKind ProblemKind { get; set; }
        internal string ProblemSubject { get; set; }

        /// <summary>Absolute path of the ordinary BepInEx plugin directory used for this package.</summary>
        public string PluginDirectory { get; internal set; }

        /// <summary>
        /// Path to the Res/ sub-folder inside the package's data area, or null when the package has none.
        /// Any other sub-folder resolves through <see cref="DataDirectoryOf(string)"/>.
        /// </summary>
        public string ResDirectory { get { return DataDirectoryOf("Res"); } }

        /// <summary>The BepInEx plugin of this package, or null.</summary>
        public PluginInfo Plugin { get; internal set; }

        /// <summary>
        /// Absolute path of a named data module's sub-folder inside this package — Res, Data,
        /// Textures, Audio, Patches or any custom module — or null when the package has
        /// none.
        /// </summary>
        public string DataDirectoryOf(string module)
        {
            // A null or empty module name throws before the directory check, even for packages
            // that have no plugin directory.
            if (string.IsNullOrEmpty(module)) throw new ArgumentException("A module name is required.", nameof(module));
            // PluginDirectory only decides whether a path exists; the path itself comes from
            // ModLayout, built from the module name and the package Id.
            return PluginDirectory == null ? null : ModLayout.ContentDirectoryOf(module, Id);
        }

        /// <summary>
        /// Uses the first non-null of Id, Name and SourcePath.
        /// </summary>
        public override string ToString() { return Id ?? Name ?? SourcePath; }
    }

    /// <summary>
    /// Dependency declaration used by the manager.
    /// </summary>
    public sealed class ModDependency
    {
        internal ModDependency(string id, string versionRange)
        {
            Id = id;
            VersionRange = versionRange;
        }

        /// <summary>Hard dependency id.</summary>
        public string Id { get; }

        /// <summary>Accepted version range, when the package declares one.</summary>
        public string VersionRange { get; }
    }

    /// <summary>
    /// Queries over loaded BepInEx plugins and discovered mod packages.
    /// </summary>
    public sealed class ModulesAPI
    {
        internal ModulesAPI() { }

        /// <summary>Whether a plugin with the supplied BepInEx GUID is loaded.</summary>
        public bool IsLoaded(string pluginGuid)
        {
            // A null or empty GUID returns false without touching the chainloader; with no
            // chainloader instance the null result fails the "== true" test.
            return !string.IsNullOrEmpty(pluginGuid) &&
                UnityChainloader.Instance?.Plugins.ContainsKey(pluginGuid) == true;
        }

        /// <summary>Loaded BepInEx plugin metadata.</summary>
        public IEnumerable<PluginInfo> Plugins
        {
            // With no chainloader instance this yields an empty sequence instead of null.
            get { return UnityChainloader.Instance?.Plugins.Values ?? Enumerable.Empty<PluginInfo>(); }
        }

        /// <summary>Assemblies of loaded BepInEx plugins and loaded mod packages.</summary>
        public IEnumerable<Assembly> PluginAssemblies
        {
            get
            {
                // Plugins with a null instance are dropped by the Where, and Distinct removes an
                // assembly that appears both as a plugin assembly and as a package assembly.
                return Plugins
                    .Select(plugin => plugin.Instance?.GetType().Assembly)
                    .Concat(ModPackageRegistry.Loaded.SelectMany(package => package.Assemblies))
                    .Where(assembly => assembly != null)
                    .Distinct();
            }
        }

        /// <summary>Discovered mod packages.</summary>
        public IReadOnlyList<ModPackage> Packages { get { return ModPackageRegistry.All; } }

        /// <summary>
        /// The id of the mod whose package or plugin owns an assembly, or null.
        /// </summary>
        internal static string ModIdOf(Assembly assembly)
        {
            // A package with a non-empty id wins before any plugin is checked.
            var package = ModPackageRegistry.Of(assembly);
            if (!string.IsNullOrEmpty(package?.Id)) return package.Id;
            foreach (var info in CLAPI.Modules.Plugins)
            {
                if (!ReferenceEquals(info.Instance, null) && info.Instance.GetType().Assembly == assembly)
                    return string.IsNullOrEmpty(info.Metadata?.GUID) ? null : info.Metadata.GUID;
            }
            return null;
        }

        /// <summary>Human-readable name paired with <see cref="ModIdOf"/>.</summary>
        internal static string ModNameOf(Assembly assembly)
        {
            var package = ModPackageRegistry.Of(assembly);
            // Same order as ModIdOf, so the id and name come from the same package or plugin.
            if (!string.IsNullOrEmpty(package?.Name)) return package.Name;
            foreach (var info in CLAPI.Modules.Plugins)
            {
                if (!ReferenceEquals(info.Instance, null) && info.Instance.GetType().Assembly == assembly)
                    return string.IsNullOrEmpty(info.Metadata?.Name) ? null : info.Metadata.Name;
            }
            return null;
        }
    }
}
