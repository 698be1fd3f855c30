/*
 * Handles the BepInEx plugin files in two passes. Run first applies the queued enable and disable
 * requests by renaming files between name.dll and name.dll.disabled, and collects failures keyed
 * by relative path. It then walks the plugins folder, reads each file with Cecil and builds one
 * record per file listing its plugins and their dependencies. Failures from the first pass are
 * attached to the matching records, and any left over are logged. Paths under excludedDir are
 * skipped by both passes, and the result is sorted by relative path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CradleLoader.Loader.Packages;
using Mono.Cecil;

namespace CradleLoader.Preloader
{
    // Applies the plugin toggle requests and lists the BepInEx plugin files with
    // their plugins and dependencies.
    internal static class PluginScanner
    {
        /// <summary>
        /// Attributes and types are matched by full name, so the BepInEx assembly does not have to
        /// be loaded to read them.
        /// </summary>
        private const string BepInPluginAttribute = "BepInEx.BepInPlugin";
        private const string BepInDependencyAttribute = "BepInEx.BepInDependency";
        private const string StringTypeName = "System.String";
        private const string ObjectTypeName = "System.Object";
        /// <summary>
        /// Bit tested in a dependency's flags argument; when it is set the dependency is marked
        /// soft.
        /// </summary>
        private const int SoftDependencyFlag = 2;
        /// <summary>
        /// Upper bound on the base-type walk in DependencyAttributes, so a very long or looping
        /// inheritance chain cannot keep it running.
        /// </summary>
        private const int MaxBaseDepth = 64;

        internal static List<PluginFileRecord> Run(
            string pluginsDir,
            string requestFile,
            string excludedDir,
            IEnumerable<string> resolverDirectories,
            Action<string> log)
        {
            var records = new List<PluginFileRecord>();
            // An error in either pass is logged and ends the work early, but the records gathered
            // so far are still sorted and returned.
            try
            {
                // Requests are applied before the scan, so the scanned files already carry their
                // new names.
                var problems = ApplyRequests(pluginsDir, requestFile, excludedDir, log);
                if (Directory.Exists(pluginsDir))
                {
                    Scan(pluginsDir, excludedDir, resolverDirectories, problems, log, records);
                }
                // Scan removes each problem it attaches to a record, so only failures for files
                // that got no record remain here.
                foreach (var unapplied in problems)
                {
                    log($"No plugin file was found for the toggle request {unapplied.Key}: {unapplied.Value}");
                }
            }
            catch (Exception ex)
            {
                log($"Could not scan the BepInEx plugins: {ex.Message}");
            }
            records.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.RelativePath, b.RelativePath));
            return records;
        }

        /// <summary>
        /// Returns the toggle failures that belong on a plugin's record, keyed case-insensitively
        /// by the request's relative path.
        /// </summary>
        private static Dictionary<string, string> ApplyRequests(string pluginsDir, string requestFile, string excludedDir, Action<string> log)
        {
            var problems = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, bool> requests;
            try
            {
                requests = PluginToggleFile.Read(requestFile);
            }
            catch (Exception ex)
            {
                log($"Could not read the plugin toggle requests {requestFile}: {ex.Message}");
                // An unreadable request file is treated as empty, but it is still deleted below.
                requests = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            }
            foreach (var request in requests)
            {
                var relativePath = request.Key;
                if (!IsValidRelativePath(relativePath))
                {
                    log($"Ignored the plugin toggle request with an invalid path: {relativePath}");
                    continue;
                }
                // Request paths use forward slashes; these are turned into the platform separator
                // and rooted at the plugins folder.
                var enabledPath = Path.Combine(pluginsDir, relativePath.Replace('/', Path.DirectorySeparatorChar));
                var disabledPath = enabledPath + ".disabled";
                // Only the enabled path is checked, because its .disabled twin sits in the same
                // folder.
                if (ModLayout.IsUnder(enabledPath, excludedDir))
                {
                    log($"Ignored the plugin toggle request for {relativePath}: it belongs to a mod package.");
                    continue;
                }
                Toggle(relativePath, enabledPath, disabledPath, request.Value, problems, log);
            }
            // The file is removed after one pass, so each request is applied once whether it
            // succeeded or not.
            if (File.Exists(requestFile))
            {
                try
                {
                    File.Delete(requestFile);
                }
                catch (Exception ex)
                {
                    log($"Could not delete the plugin toggle requests {requestFile}: {ex.Message}");
                }
            }
            return problems;
        }

        /// <summary>
        /// Renames a file between its enabled and .disabled names. Enabling an enabled file, or
        /// disabling a disabled one, does nothing. A missing file is only logged, since it would
        /// have no record to show the message. A name clash or an exception is stored in problems
        /// so that it appears on the record.
        /// </summary>
        private static void Toggle(string relativePath, string enabledPath, string disabledPath, bool enabled,
            Dictionary<string, string> problems, Action<string> log)
        {
            try
            {
                if (enabled)
                {
                    // Already enabled wins: a stray .disabled duplicate is left alone.
                    if (File.Exists(enabledPath))
                    {
                        return;
                    }
                    if (File.Exists(disabledPath))
                    {
                        File.Move(disabledPath, enabledPath);
                    }
                    else
                    {
                        log($"Could not enable {relativePath}: the file was not found.");
                    }
                }
                else if (File.Exists(enabledPath))
                {
                    if (File.Exists(disabledPath))
                    {
                        // File.Move would throw on the existing target, so the rename is refused
                        // and reported instead.
                        problems[relativePath] = $"Could not disable it: {Path.GetFileName(disabledPath)} already exists.";
                    }
                    else
                    {
                        File.Move(enabledPath, disabledPath);
                    }
                }
                else if (!File.Exists(disabledPath))
                {
                    // Reached when neither name exists; when only the .disabled name exists the
                    // file is already disabled and nothing happens.
                    log($"Could not disable {relativePath}: the file was not found.");
                }
            }
            catch (Exception ex)
            {
                var verb = enabled ? "enable" : "disable";
                problems[relativePath] = $"Could not {verb} it: {ex.Message}";
                log($"Could not {verb} {relativePath}: {ex.Message}");
            }
        }

        // The request file is text that gets interpreted as a path; only a
        // plain downward .dll relative path is acceptable.
        private static bool IsValidRelativePath(string relativePath)
        {
            // A colon rejects drive-qualified paths, and a leading slash or backslash rejects
            // rooted ones. For example, "sub/x.dll" passes, while "/x.dll", "C:x.dll", "x.txt" and
            // "sub/../x.dll" fail.
            if (string.IsNullOrEmpty(relativePath) || relativePath.IndexOf(':') >= 0 || relativePath[0] == '/' || relativePath[0] == '\\')
            {
                return false;
            }
            if (!relativePath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // The path is split on both separators, so "..\x.dll" is caught as well as "../x.dll".
            return !relativePath.Split('/', '\\').Any(segment => segment == "..");
        }

        /// <summary>
        /// Accepts both enabled and disabled plugin file names, ignoring case.
        /// </summary>
        private static bool IsPluginFileName(string name)
        {
            return name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".dll.disabled", StringComparison.OrdinalIgnoreCase);
        }

        private static void Scan(
            string pluginsDir,
            string excludedDir,
            IEnumerable<string> resolverDirectories,
            Dictionary<string, string> problems,
            Action<string> log,
            List<PluginFileRecord> records)
        {
            // Trailing separators are trimmed, so root.Length + 1 below skips exactly one
            // separator.
            var root = Path.GetFullPath(pluginsDir).TrimEnd('\\', '/');
            // Files are sorted so they are read in a stable order; Run sorts the final list again
            // by relative path.
            var candidates = Directory.GetFiles(pluginsDir, "*", SearchOption.AllDirectories)
                .Where(file => IsPluginFileName(Path.GetFileName(file)))
                .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // One resolver serves every file, so referenced assemblies in the given directories
            // can be found when base types are resolved.
            using (var resolver = new DefaultAssemblyResolver())
            {
                foreach (var directory in resolverDirectories)
                {
                    if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
                    {
                        resolver.AddSearchDirectory(directory);
                    }
                }
                foreach (var file in candidates)
                {
                    // Files of mod packages are not listed.
                    if (ModLayout.IsUnder(file, excludedDir))
                    {
                        continue;
                    }
                    var enabled = !file.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase);
                    // A disabled file is reported under its enabled name.
                    var intendedPath = enabled ? file : ModLayout.StripSuffix(file, ".disabled");
                    // When both names exist only the enabled file is listed, the same rule Toggle
                    // keeps when enabling.
                    if (!enabled && File.Exists(intendedPath))
                    {
                        log($"Skipped {Path.GetFileName(file)}: {Path.GetFileName(intendedPath)} exists as well.");
                        continue;
                    }

                    // For example, root C:\G\plugins and file C:\G\plugins\A\b.dll.disabled give
                    // A/b.dll, the same key form that the toggle requests and problems use.
                    var rel = Path.GetFullPath(intendedPath).Substring(root.Length + 1).Replace('\\', '/');
                    List<PluginRecord> plugins;
                    string problem = null;
                    try
                    {
                        plugins = ReadPlugins(file, resolver);
                    }
                    catch (BadImageFormatException)
                    {
                        // Plain native dlls are normal inside plugin folders and
                        // do not need a row.
                        if (enabled)
                        {
                            // A native DLL that is enabled is skipped without a message.
                            continue;
                        }
                        // A disabled file that cannot be read still gets a record, so it stays
                        // visible and can be enabled again.
                        plugins = new List<PluginRecord>();
                        problem = "Could not read the file: it is not a .NET assembly.";
                    }
                    catch (Exception ex)
                    {
                        if (enabled)
                        {
                            log($"Could not read the plugin {rel}, skipped it: {ex.Message}");
                            continue;
                        }
                        plugins = new List<PluginRecord>();
                        problem = $"Could not read the plugin information: {ex.Message}";
                    }

                    // Readable files with no BepInPlugin type are not plugins and get no record.
                    if (problem == null && plugins.Count == 0)
                    {
                        continue;
                    }
                    // A file declaring the GUID CradleLoader, compared case-sensitively, is left
                    // out of the list.
                    if (plugins.Any(p => string.Equals(p.Guid, "CradleLoader", StringComparison.Ordinal)))
                    {
                        continue;
                    }
                    var record = new PluginFileRecord { RelativePath = rel, Enabled = enabled, Problem = problem };
                    record.Plugins.AddRange(plugins);
                    // A failed toggle for this path is appended to the record and removed, so Run
                    // does not log it a second time.
                    if (problems.TryGetValue(rel, out var unapplied))
                    {
                        problems.Remove(rel);
                        record.Problem = record.Problem == null ? unapplied : record.Problem + " " + unapplied;
                    }
                    records.Add(record);
                }
            }
        }

        /// <summary>
        /// Only top-level types of the main module are examined, and only the first BepInPlugin
        /// attribute on each type counts. InMemory makes Cecil read the whole file up front instead
        /// of streaming from it.
        /// </summary>
        private static List<PluginRecord> ReadPlugins(string file, IAssemblyResolver resolver)
        {
            var plugins = new List<PluginRecord>();
            var parameters = new ReaderParameters { AssemblyResolver = resolver, ReadSymbols = false, InMemory = true };
            using (var assembly = AssemblyDefinition.ReadAssembly(file, parameters))
            {
                foreach (var type in assembly.MainModule.Types)
                {
                    var attribute = type.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == BepInPluginAttribute);
                    if (attribute != null)
                    {
                        plugins.Add(ReadPlugin(type, attribute));
                    }
                }
            }
            return plugins;
        }

        private static PluginRecord ReadPlugin(TypeDefinition type, CustomAttribute pluginAttribute)
        {
            // Arguments are taken by position as GUID, name and version; a missing or non-string
            // argument gives null.
            var plugin = new PluginRecord
            {
                Guid = Argument(pluginAttribute, 0),
                Name = Argument(pluginAttribute, 1),
                Version = Argument(pluginAttribute, 2)
            };
            // Dependencies declared on base types count as well.
            foreach (var attribute in DependencyAttributes(type))
            {
                try
                {
                    // A dependency attribute that cannot be decoded is dropped without a message,
                    // and the plugin is still listed.
                    plugin.Dependencies.Add(ReadDependency(attribute));
                }
                catch (Exception)
                {
                }
            }
            return plugin;
        }

        /// <summary>
        /// Yields lazily, starting with the type itself and then each base type in turn. It stops
        /// when the chain ends, a base cannot be resolved, or MaxBaseDepth levels have been read.
        /// </summary>
        private static IEnumerable<CustomAttribute> DependencyAttributes(TypeDefinition type)
        {
            TypeDefinition current = type;
            int depth = 0;
            while (current != null && depth < MaxBaseDepth)
            {
                foreach (var attribute in current.CustomAttributes)
                {
                    if (attribute.AttributeType.FullName == BepInDependencyAttribute)
                    {
                        yield return attribute;
                    }
                }
                current = BaseDefinition(current);
                depth++;
            }
        }

        private static TypeDefinition BaseDefinition(TypeDefinition type)
        {
            // Returns null at System.Object or when there is no base. It also returns null when
            // resolving the base throws, which ends the walk quietly.
            if (type.BaseType == null || type.BaseType.FullName == ObjectTypeName)
            {
                return null;
            }
            try
            {
                return type.BaseType.Resolve();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// After the GUID, a string argument sets the version range and any other argument is read
        /// as the flags integer. For example, flags 2 sets Soft and flags 1 leaves it false;
        /// without a flags argument Soft keeps its default.
        /// </summary>
        private static PluginDependencyRecord ReadDependency(CustomAttribute attribute)
        {
            var dependency = new PluginDependencyRecord { Guid = Argument(attribute, 0) };
            for (var index = 1; index < attribute.ConstructorArguments.Count; index++)
            {
                var argument = attribute.ConstructorArguments[index];
                if (argument.Type.FullName == StringTypeName)
                {
                    dependency.VersionRange = argument.Value as string;
                }
                else
                {
                    dependency.Soft = (Convert.ToInt32(argument.Value) & SoftDependencyFlag) != 0;
                }
            }
            return dependency;
        }

        private static string Argument(CustomAttribute attribute, int index)
        {
            // Returns null when the argument is absent or is not a string.
            return attribute.ConstructorArguments.Count > index ? attribute.ConstructorArguments[index].Value as string : null;
        }
    }
}
