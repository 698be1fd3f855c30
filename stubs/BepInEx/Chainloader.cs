/*
 * Stand-in for BepInEx's Unity chainloader: finds every plugin DLL under BepInEx/plugins
 * (subfolders included, *.disabled left alone) by its [BepInPlugin] type, orders the plugins by
 * their [BepInDependency] attributes, skips one whose hard dependency is missing or out of range,
 * and adds each to a game object, raising PluginLoaded per plugin and Finished at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Mono.Cecil;
using UnityEngine;

namespace BepInEx.Unity.Mono.Bootstrap
{
    public class UnityChainloader
    {
        private readonly ManualLogSource log = Logging.Logger.CreateLogSource("BepInEx");
        private readonly Dictionary<Type, PluginInfo> infoByType = new Dictionary<Type, PluginInfo>();

        public static UnityChainloader Instance { get; private set; }

        public Dictionary<string, PluginInfo> Plugins { get; } = new Dictionary<string, PluginInfo>();
        public List<string> DependencyErrors { get; } = new List<string>();
        public GameObject ManagerObject { get; private set; }

        public event Action<PluginInfo> PluginLoaded;
        public event Action Finished;

        public UnityChainloader() { Instance = this; }

        internal PluginInfo InfoOf(Type type) { return infoByType.TryGetValue(type, out var info) ? info : null; }

        /// <summary>Discovers, orders and loads every plugin under Paths.PluginPath.</summary>
        public void Execute()
        {
            AppDomain.CurrentDomain.AssemblyResolve += ResolvePluginAssembly;
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);

            var found = Discover(Paths.PluginPath);
            var byGuid = new Dictionary<string, PluginInfo>();
            foreach (var info in found)
            {
                // A later plugin with a GUID already seen is skipped, so the first one in ordinal
                // path order wins. BepInEx instead keeps the highest version of each GUID.
                if (byGuid.ContainsKey(info.Metadata.GUID))
                {
                    log.LogWarning($"Skipping [{info}] because a plugin with the GUID {info.Metadata.GUID} is already loaded.");
                    continue;
                }
                byGuid[info.Metadata.GUID] = info;
            }

            foreach (var info in Order(byGuid))
            {
                // Only hard dependencies and their version ranges are checked. This stub has no
                // BepInIncompatibility or BepInProcess checks, which BepInEx applies before
                // loading.
                var missing = info.Dependencies.FirstOrDefault(d =>
                    (d.Flags & BepInDependency.DependencyFlags.SoftDependency) == 0 &&
                    (!Plugins.TryGetValue(d.DependencyGUID, out var loaded) ||
                     (d.VersionRange != null && !d.VersionRange.IsSatisfied(loaded.Metadata.Version))));
                if (missing != null)
                {
                    var message = $"Could not load [{info}] because it has a missing or out-of-range dependency: {missing.DependencyGUID} {missing.VersionRange}";
                    DependencyErrors.Add(message);
                    log.LogError(message);
                    continue;
                }
                try
                {
                    log.LogInfo($"Loading [{info}]");
                    var assembly = Assembly.LoadFrom(info.Location);
                    var type = assembly.GetType(info.TypeName, true);
                    infoByType[type] = info;
                    Plugins[info.Metadata.GUID] = info;
                    info.Instance = ManagerObject.AddComponent(type);
                    PluginLoaded?.Invoke(info);
                }
                catch (Exception ex)
                {
                    Plugins.Remove(info.Metadata.GUID);
                    log.LogError($"Error loading [{info}]: {(ex is ReflectionTypeLoadException rtle ? string.Join("\n", rtle.LoaderExceptions.Select(e => e.Message)) : ex.ToString())}");
                }
            }
            log.LogMessage("Chainloader startup complete");
            Finished?.Invoke();
        }

        // Reads each DLL with Cecil, without loading it, and makes a PluginInfo for every
        // [BepInPlugin] class in it.
        private List<PluginInfo> Discover(string root)
        {
            var result = new List<PluginInfo>();
            if (!Directory.Exists(root)) return result;
            foreach (var file in Directory.GetFiles(root, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                try
                {
                    using var module = ModuleDefinition.ReadModule(file);
                    foreach (var type in module.Types)
                    {
                        var plugin = type.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == typeof(BepInPlugin).FullName);
                        // Any non-abstract type with the attribute is taken, whereas BepInEx also
                        // requires the plugin type to derive from its plugin base class.
                        if (plugin == null || type.IsAbstract) continue;
                        var args = plugin.ConstructorArguments.Select(a => (string)a.Value).ToArray();
                        result.Add(new PluginInfo
                        {
                            Metadata = new BepInPlugin(args[0], args[1], args[2]),
                            Dependencies = type.CustomAttributes
                                .Where(a => a.AttributeType.FullName == typeof(BepInDependency).FullName)
                                .Select(ReadDependency).ToList(),
                            TypeName = type.FullName,
                            Location = file
                        });
                    }
                }
                catch (BadImageFormatException) { }
                catch (Exception ex) { log.LogWarning($"Could not read {file}: {ex.Message}"); }
            }
            return result;
        }

        private static BepInDependency ReadDependency(CustomAttribute attribute)
        {
            var guid = (string)attribute.ConstructorArguments[0].Value;
            var second = attribute.ConstructorArguments.Count > 1 ? attribute.ConstructorArguments[1].Value : null;
            return second is string range
                ? new BepInDependency(guid, range)
                : new BepInDependency(guid, second == null ? BepInDependency.DependencyFlags.HardDependency : (BepInDependency.DependencyFlags)(int)second);
        }

        // Dependencies first; a cycle leaves its members in discovery order.
        private static List<PluginInfo> Order(Dictionary<string, PluginInfo> byGuid)
        {
            var ordered = new List<PluginInfo>();
            var state = new Dictionary<string, int>();
            void Visit(PluginInfo info)
            {
                state.TryGetValue(info.Metadata.GUID, out var mark);
                if (mark != 0) return;
                state[info.Metadata.GUID] = 1;
                foreach (var dependency in info.Dependencies)
                {
                    if (byGuid.TryGetValue(dependency.DependencyGUID, out var target)) Visit(target);
                }
                state[info.Metadata.GUID] = 2;
                ordered.Add(info);
            }
            foreach (var info in byGuid.Values) Visit(info);
            return ordered;
        }

        // Serves an assembly by simple name from those already loaded, then from the plugins tree.
        private static Assembly ResolvePluginAssembly(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name).Name;
            var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            if (loaded != null) return loaded;
            if (Paths.PluginPath == null || !Directory.Exists(Paths.PluginPath)) return null;
            var file = Directory.GetFiles(Paths.PluginPath, name + ".dll", SearchOption.AllDirectories).FirstOrDefault();
            return file == null ? null : Assembly.LoadFrom(file);
        }
    }
}
