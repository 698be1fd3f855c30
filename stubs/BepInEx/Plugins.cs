/*
 * Stand-in for BepInEx's plugin model: the plugin and dependency attributes, PluginInfo, the
 * Unity plugin base class, the patcher base class and the Cecil resolver of the type loader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using Mono.Cecil;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = SemanticVersioning.Version.TryParse(Version, out var parsed) ? parsed : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public SemanticVersioning.Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public BepInDependency(string guid, string version) : this(guid)
        {
            VersionRange = SemanticVersioning.Range.Parse(version);
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public SemanticVersioning.Range VersionRange { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = Enumerable.Empty<BepInDependency>();
        public string TypeName { get; internal set; }
        public string Location { get; internal set; }
        public object Instance { get; internal set; }

        public override string ToString() { return $"{Metadata?.Name} {Metadata?.Version}"; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class TypeLoader
    {
        private static DefaultAssemblyResolver resolver;
        private static string resolverRoot;

        /// <summary>Resolves references from the game's Managed folder, BepInEx/core, the patchers and the plugins.</summary>
        public static DefaultAssemblyResolver CecilResolver
        {
            get
            {
                // The stub makes a new resolver whenever Paths.GameRootPath changes, unlike
                // BepInEx, where CecilResolver is a single static readonly field made once by
                // TypeLoader's static constructor.
                if (resolver == null || resolverRoot != Paths.GameRootPath)
                {
                    resolverRoot = Paths.GameRootPath;
                    resolver = new DefaultAssemblyResolver();
                    foreach (var dir in new[] { Paths.ManagedPath, Paths.BepInExAssemblyDirectory, Paths.PatcherPluginPath, Paths.PluginPath, AppContext.BaseDirectory })
                    {
                        if (dir != null && System.IO.Directory.Exists(dir)) resolver.AddSearchDirectory(dir);
                    }
                }
                return resolver;
            }
        }
    }
}

namespace BepInEx.Unity.Mono
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // Without a BepInPlugin attribute, metadata is null here and the stub goes on, using
            // the type name for the log source and the config file, unlike BepInEx, whose
            // constructor throws InvalidOperationException when the attribute is missing.
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = BepInEx.Unity.Mono.Bootstrap.UnityChainloader.Instance?.InfoOf(GetType()) ?? new PluginInfo
            {
                Metadata = metadata,
                TypeName = GetType().FullName,
                Location = GetType().Assembly.Location
            };
            Info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata?.Name ?? GetType().Name);
            Config = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath ?? ".", (metadata?.GUID ?? GetType().Name) + ".cfg"), false);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Preloader.Core.Patching
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PatcherPluginInfo : Attribute
    {
        public PatcherPluginInfo(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = SemanticVersioning.Version.TryParse(Version, out var parsed) ? parsed : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public SemanticVersioning.Version Version { get; }
    }

    public abstract class BasePatcher
    {
        protected BasePatcher()
        {
            var info = (PatcherPluginInfo)Attribute.GetCustomAttribute(GetType(), typeof(PatcherPluginInfo));
            Info = info;
            Log = Logger.CreateLogSource(info?.Name ?? GetType().Name);
        }

        public PatcherPluginInfo Info { get; }
        public ManualLogSource Log { get; }

        public virtual void Initialize() { }
        public virtual void Finalizer() { }
    }
}
