/*
 * Turns one mod package record into a plugin DLL that BepInEx can load. Generate builds a module
 * with one public sealed type whose base is the package's entry class, or CLMod when there is
 * none. It gives that type a constructor that only calls the base constructor, then adds
 * BepInPlugin and BepInDependency attributes taken from the record. The attribute constructors are
 * looked up on the BepInEx types by reflection and imported into the new module. The file is
 * written into the given directory and its full path is returned.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using CradleLoader.Loader.Packages;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace CradleLoader.Preloader
{
    // Builds the tiny plugin assembly that BepInEx loads for an installed mod
    // package. It declares the BepInPlugin identity and dependencies, derives from
    // the mod's entry class, and calls the entry's constructor.
    internal static class ModPluginGenerator
    {
        /// <summary>
        /// Namespace of every generated plugin type, so generated types differ only by the
        /// sanitized package id in their names.
        /// </summary>
        private const string PluginNamespace = "CradleLoader.Packages";

        internal static string Generate(ModPackageRecord package, TypeDefinition entry, string directory)
        {
            var pluginId = ModLayout.PluginAssemblyNameOf(package.Id);
            var pluginName = new AssemblyNameDefinition(pluginId, new Version(1, 0, 0, 0));
            // Cecil uses this shared resolver whenever the module needs a referenced assembly
            // resolved.
            var parameters = new ModuleParameters
            {
                Kind = ModuleKind.Dll,
                AssemblyResolver = TypeLoader.CecilResolver
            };
            var path = Path.Combine(directory, pluginId + ".dll");
            using (var assembly = AssemblyDefinition.CreateAssembly(pluginName, pluginId, parameters))
            {
                var module = assembly.MainModule;
                var baseType = entry != null ? module.ImportReference(entry) : ModBaseReference(module);
                // Every character outside A-Z, a-z and 0-9 becomes an underscore, so the id
                // "my.mod-2" gives the type name Plugin_my_mod_2.
                var type = new TypeDefinition(
                    PluginNamespace,
                    "Plugin_" + Regex.Replace(package.Id, "[^A-Za-z0-9]", "_"),
                    TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.BeforeFieldInit,
                    baseType);
                module.Types.Add(type);
                // The constructor and the attributes both use the new type and baseType, so they
                // are added after the type is created and registered in the module.
                AddConstructor(module, type, baseType);
                AddPluginAttributes(module, type, package);
                // The file is written inside the using block, before the assembly is disposed, and
                // only then is the path returned.
                assembly.Write(path);
            }
            return path;
        }

        // Without an entry class the plugin derives from the root mod class.
        private static TypeReference ModBaseReference(ModuleDefinition module)
        {
            // The reference carries the version of the running preloader assembly. It is added to
            // the module so the type reference below can point at it.
            var reference = new AssemblyNameReference("CradleLoader", typeof(ModPluginGenerator).Assembly.GetName().Version);
            module.AssemblyReferences.Add(reference);
            return new TypeReference("CradleLoader.Loader", "CLMod", module, reference);
        }

        /// <summary>
        /// Emits a public constructor that loads this, calls the base type's parameterless instance
        /// constructor and returns. The base constructor is referenced by name only, so a base
        /// without a parameterless constructor is not detected here.
        /// </summary>
        private static void AddConstructor(ModuleDefinition module, TypeDefinition type, TypeReference baseType)
        {
            var baseConstructor = new MethodReference(".ctor", module.TypeSystem.Void, baseType) { HasThis = true };
            var constructor = new MethodDefinition(
                ".ctor",
                MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName,
                module.TypeSystem.Void);
            var il = constructor.Body.GetILProcessor();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, baseConstructor);
            il.Emit(OpCodes.Ret);
            type.Methods.Add(constructor);
        }

        /// <summary>
        /// BepInPlugin receives the id, name and version in that order, taken from the package
        /// record unchanged.
        /// </summary>
        private static void AddPluginAttributes(ModuleDefinition module, TypeDefinition type, ModPackageRecord package)
        {
            var pluginConstructor = typeof(BepInPlugin).GetConstructor(new[] { typeof(string), typeof(string), typeof(string) });
            var attribute = new CustomAttribute(module.ImportReference(pluginConstructor));
            attribute.ConstructorArguments.Add(new CustomAttributeArgument(module.TypeSystem.String, package.Id));
            attribute.ConstructorArguments.Add(new CustomAttributeArgument(module.TypeSystem.String, package.Name));
            attribute.ConstructorArguments.Add(new CustomAttributeArgument(module.TypeSystem.String, package.Version));
            type.CustomAttributes.Add(attribute);
            // The plugin always depends on CradleLoader, declared or not.
            if (!System.Linq.Enumerable.Any(package.Dependencies, dependency => string.Equals(dependency.Id, "CradleLoader", StringComparison.OrdinalIgnoreCase)))
            {
                // The check ignores case, so a declared "cradleloader" counts as present and no
                // second entry is added. The implicit entry is a hard dependency with no version
                // range.
                type.CustomAttributes.Add(DependencyAttribute(module, "CradleLoader", null));
            }
            foreach (var dependency in package.Dependencies)
            {
                // Declared dependencies follow the implicit one in package order. A null
                // VersionRange gives a hard dependency; any other value is passed as the range.
                type.CustomAttributes.Add(DependencyAttribute(module, dependency.Id, dependency.VersionRange));
            }
        }

        /// <summary>
        /// Chooses BepInDependency's (guid, version range) constructor when a range is given, and
        /// its (guid, flags) constructor otherwise.
        /// </summary>
        private static CustomAttribute DependencyAttribute(ModuleDefinition module, string guid, string versionRange)
        {
            if (versionRange != null)
            {
                var constructor = typeof(BepInDependency).GetConstructor(new[] { typeof(string), typeof(string) });
                return new CustomAttribute(module.ImportReference(constructor))
                {
                    ConstructorArguments =
                    {
                        new CustomAttributeArgument(module.TypeSystem.String, guid),
                        new CustomAttributeArgument(module.TypeSystem.String, versionRange)
                    }
                };
            }
            // The flags argument is stored as its integer value under the imported enum type,
            // which is how custom attribute data carries enum arguments.
            var hardConstructor = typeof(BepInDependency).GetConstructor(new[] { typeof(string), typeof(BepInDependency.DependencyFlags) });
            return new CustomAttribute(module.ImportReference(hardConstructor))
            {
                ConstructorArguments =
                {
                    new CustomAttributeArgument(module.TypeSystem.String, guid),
                    new CustomAttributeArgument(module.ImportReference(typeof(BepInDependency.DependencyFlags)), (int)BepInDependency.DependencyFlags.HardDependency)
                }
            };
        }
    }
}
