/*
 * Scans every type in a package's assemblies, nested ones included, and rejects the whole package
 * if any type carries [BepInPlugin]. For each concrete class, it walks the base chain to see
 * whether it reaches CLMod in the CradleLoader assembly. Bases in other assemblies are resolved
 * through the reading module's resolver. A base that can't be resolved is reported through the out
 * flag and a warning, not an exception. The single match must be public at every nesting level,
 * unsealed, non-generic and constructible without arguments. If there is no match, the result is
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BepInEx.Logging;

using Mono.Cecil;

using CradleLoader.Loader.Packages;

namespace CradleLoader.Preloader
{
    /// <summary>
    /// Finds a mod package's entry class by scanning the package's assemblies
    /// for the one class that derives from CradleLoader's CLMod.
    ///
    /// A base class in CradleLoader, the game or BepInEx ends the search for
    /// that class. A base class in any other assembly is resolved through
    /// Cecil. If it can't be resolved, <c>unresolved</c> is set, a warning is
    /// logged and the class is not used as the entry class.
    ///
    /// Any type with [BepInPlugin] makes the package invalid.
    /// </summary>
    internal static class ModEntryFinder
    {
        internal const string LoaderAssemblyName = "CradleLoader";

        internal const string ModBaseNamespace = "CradleLoader.Loader";
        internal const string ModBaseName = "CLMod";

        private const string ModBaseFullName = ModBaseNamespace + "." + ModBaseName;
        private const string BepInPluginFullName = "BepInEx.BepInPlugin";

        /// <param name="isGameOrBepInEx">Whether an assembly's name is the game's or BepInEx's.</param>
        /// <param name="unresolved">Whether a base class in another assembly couldn't be resolved; see the class summary</param>
        internal static TypeDefinition Find(

            IEnumerable<AssemblyDefinition> assemblies,

            Func<string, bool> isGameOrBepInEx,
            string packageId,
            out bool unresolved)
        {
            // This is cleared only here and afterwards only ever set to true, so it reports
            // whether any class in any assembly hit an unresolvable base, even when an entry class
            // is still found.
            unresolved = false;

            List<TypeDefinition> entries = new List<TypeDefinition>();

            foreach (AssemblyDefinition assembly in assemblies)
            {
                foreach (TypeDefinition type in AllTypes(assembly.MainModule))
                {
                    // This check runs before the class filter below, so an interface, struct or
                    // abstract type with the attribute also fails the package. Only the attribute
                    // type's full name is compared, not its assembly.
                    if (type.CustomAttributes.Any(a => a.AttributeType.FullName == BepInPluginFullName))
                    {
                        throw new ModPackageException(
                            "Type '" + type.FullName + "' has [BepInPlugin]. A mod package must not declare its own BepInEx plugin; derive the entry class from " + ModBaseName + " instead.");
                    }

                    // Only concrete classes can be entries. Abstract intermediates are skipped
                    // here but still lead to CLMod when a concrete class's base chain passes
                    // through them.
                    if (!type.IsClass || type.IsValueType || type.IsInterface || type.IsAbstract)
                    {
                        continue;
                    }

                    if (DerivesFromModBase(type, isGameOrBepInEx, packageId, ref unresolved))
                    {
                        entries.Add(type);
                    }
                }
            }

            // Having no entry is not an error here; the null return leaves the decision to the
            // caller.
            if (entries.Count == 0)
            {
                return null;
            }

            // All matches are gathered first, so the message names every candidate, for example
            // "A.Mod, B.Mod".
            if (entries.Count > 1)
            {
                throw new ModPackageException(
                    "More than one entry class derives from CLMod: " + string.Join(", ", entries.Select(t => t.FullName)) + ". A mod package can have only one.");
            }

            TypeDefinition entry = entries[0];

            if (!IsVisible(entry))
            {
                throw new ModPackageException("Entry class '" + entry.FullName + "' must be public.");
            }

            if (entry.IsSealed)
            {
                throw new ModPackageException("Entry class '" + entry.FullName + "' must not be sealed.");
            }

            if (entry.HasGenericParameters)
            {
                throw new ModPackageException("Entry class '" + entry.FullName + "' must not be generic.");
            }

            // CradleLoader instantiates the entry class through a
            // parameterless constructor.
            if (!entry.Methods.Any(m => m.IsConstructor && !m.IsStatic && !m.HasParameters && (m.IsPublic || m.IsFamily || m.IsFamilyOrAssembly)))
            {
                // This is reached when every parameterless instance constructor is private,
                // internal or private protected, or when every constructor takes parameters. A
                // class with no declared constructor gets a public default one and passes.
                throw new ModPackageException("Entry class '" + entry.FullName + "' must have a public or protected parameterless constructor.");
            }

            return entry;
        }

        /// <summary>
        /// All types in a module, nested types included, each type before the
        /// types nested in it.
        /// </summary>
        private static IEnumerable<TypeDefinition> AllTypes(ModuleDefinition module)
        {
            // A stack gives depth-first order without recursion. Siblings come out in reverse
            // order, which doesn't matter because Find collects every match before judging them.
            Stack<TypeDefinition> pending = new Stack<TypeDefinition>(module.Types);

            while (pending.Count > 0)
            {
                TypeDefinition type = pending.Pop();

                yield return type;

                // Nested types are pushed only after their declaring type has been yielded, which
                // keeps the parent-first order.
                foreach (TypeDefinition nested in type.NestedTypes)
                {
                    pending.Push(nested);
                }
            }
        }

        /// <summary>
        /// Whether a type derives from CLMod.
        ///
        /// The walk up the base chain stops at a base type in CradleLoader,
        /// the game or BepInEx, since past CLMod itself none of those lead to
        /// it. Base types in other assemblies are resolved; one that can't be
        /// resolved sets <paramref name="unresolved"/> and is logged.
        /// </summary>
        private static bool DerivesFromModBase(TypeDefinition type, Func<string, bool> isGameOrBepInEx, string packageId, ref bool unresolved)
        {
            TypeReference current = type.BaseType;

            // The walk ends after 64 base types and counts the class as not deriving from CLMod. A
            // null BaseType also ends it.
            for (int depth = 0; current != null && depth < 64; depth++)
            {
                string scope = ScopeName(current);

                // Both the full name and the assembly must match, so a class named
                // CradleLoader.Loader.CLMod inside a package assembly does not count.
                if (current.FullName == ModBaseFullName && scope == LoaderAssemblyName)
                {
                    return true;
                }

                // A base declared in the same module is already a TypeDefinition and skips
                // resolving; bases from elsewhere arrive as plain references.
                TypeDefinition resolved = current as TypeDefinition;

                if (resolved == null)
                {
                    // The walk stops without resolving here: past the CLMod check above, a base in
                    // CradleLoader, the game or BepInEx is taken as not leading to CLMod, and a
                    // null scope gives nothing to resolve.
                    if (scope == null || scope == LoaderAssemblyName || isGameOrBepInEx(scope))
                    {
                        return false;
                    }

                    try
                    {
                        // A resolver may signal a miss either by throwing
                        // AssemblyResolutionException or by returning null; both end up in the
                        // null check below.
                        resolved = current.Resolve();
                    }
                    catch (AssemblyResolutionException)
                    {
                        resolved = null;
                    }

                    if (resolved == null)
                    {
                        // The base class may come from a library the package
                        // doesn't ship, possibly with a CLMod subclass in it.
                        // The class is not used as the entry class.
                        unresolved = true;

                        ModPreloader.Logger.LogWarning($"Mod package '{packageId}': cannot find {current.FullName} (assembly {scope}), the base class of {type.FullName}, so {type.FullName} is not used as the entry class. " +
                            $"If it is meant to be the entry class, put {scope}.dll in the package's Assemblies/ or in BepInEx/plugins, or declare the mod package that provides it as a dependency.");

                        return false;
                    }
                }

                current = resolved.BaseType;
            }

            return false;
        }

        private static string ScopeName(TypeReference type)
        {
            // The element type is used so that an array, pointer or generic instance reports the
            // assembly of the type it is built from. An AssemblyNameReference scope means another
            // assembly, and a ModuleDefinition scope means the module the reference was read from.
            switch (type.GetElementType().Scope)
            {
                case AssemblyNameReference assembly:
                    return assembly.Name;

                case ModuleDefinition module:
                    return module.Assembly?.Name.Name;

                default:
                    // Any other scope falls back to the assembly of the module that holds the
                    // type.
                    return type.GetElementType().Module?.Assembly?.Name.Name;
            }
        }

        /// <summary>
        /// Whether a type is visible outside of its assembly, since
        /// CradleLoader, in another assembly, builds its instance.
        /// </summary>
        private static bool IsVisible(TypeDefinition type)
        {
            // The walk goes outward through the declaring types. For a public nested class inside
            // an internal class, the nested class passes, and the walk then fails on its declaring
            // class.
            for (TypeDefinition current = type; current != null; current = current.DeclaringType)
            {
                // IsPublic holds only for top-level public types and IsNestedPublic only for
                // nested public ones, so each level passes through whichever flag fits it.
                if (!current.IsPublic && !current.IsNestedPublic)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
