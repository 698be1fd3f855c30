/*
 * Holds the package list with two lookups. The Id lookup matches exactly, and the first package
 * with a given Id wins. The assembly lookup is filled only as packages are marked loaded. Of tries
 * the assembly table first, then falls back to matching the assembly's location against each
 * package's plugin directory.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace CradleLoader.Loader.Packages;

/// <summary>
/// The state of every mod package: replaced as a whole by <see cref="SetAll"/>.
/// </summary>
internal static class ModPackageRegistry
{
    private static List<ModPackage> all = [];
    /// <summary>
    /// Ordinal rather than case-insensitive, so Ids that differ only in case are distinct.
    /// </summary>
    private static readonly Dictionary<string, ModPackage> byId = new(StringComparer.Ordinal);
    private static readonly Dictionary<Assembly, ModPackage> byAssembly = new();
    private static readonly List<ModPackage> loaded = [];

    internal static IReadOnlyList<ModPackage> All => all;
    internal static IReadOnlyList<ModPackage> Loaded => loaded;

    internal static void SetAll(List<ModPackage> packages)
    {
        all = packages ?? [];
        byId.Clear();
        foreach (ModPackage package in all)
            if (package.Id != null && !byId.ContainsKey(package.Id)) byId[package.Id] = package;
    }

    internal static void MarkLoaded(ModPackage package)
    {
        loaded.Add(package);
        foreach (Assembly assembly in package.Assemblies) byAssembly[assembly] = package;
    }

    internal static ModPackage Find(string id) => id != null && byId.TryGetValue(id, out ModPackage package) ? package : null;

    internal static ModPackage Of(Assembly assembly)
    {
        if (assembly == null) return null;
        if (byAssembly.TryGetValue(assembly, out ModPackage package)) return package;
        string location;
        // Reading Location can throw for some assemblies, and that case yields null.
        try { location = assembly.Location; }
        catch { return null; }
        return OfLocation(location);
    }

    /// <summary>The package whose plugin directory contains <paramref name="path"/>.</summary>
    internal static ModPackage OfLocation(string path)
    {
        // Returns the first match in list order.
        foreach (ModPackage package in all)
            if (ModLayout.IsUnder(path, package.PluginDirectory)) return package;
        return null;
    }
}
