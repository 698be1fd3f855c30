/*
 * Resolves where CradleLoader and its mods read and write files. The loader and config roots are
 * rebuilt from BepInEx paths on every read, and the state, mods, plugin and content paths come
 * from ModLayout. DefaultResRootOf takes a mod's resource folder from its package registration or
 * from its DLL location. EnsureDirectories creates the config, state and mods roots.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using CradleLoader.Loader.Packages;

namespace CradleLoader.Infra
{
    /// <summary>
    /// Filesystem locations for CradleLoader and mods. The public API does not
    /// expose BepInEx types; BepInEx is queried internally.
    /// </summary>
    public sealed class PathsAPI
    {
        internal PathsAPI() { }

        /// <summary>CradleLoader's directory in the game's plugin directory (<c>BepInEx/plugins/CradleLoader</c>).</summary>
        public string CLRoot => Path.Combine(BepInEx.Paths.PluginPath, "CradleLoader");

        /// <summary>Config root (<c>BepInEx/config/CradleLoader</c>).</summary>
        public string ConfigDir => Path.Combine(BepInEx.Paths.ConfigPath, "CradleLoader");

        /// <summary>The writable CradleLoader/mod state directory.</summary>
        public string StateDir => ModLayout.StateDir;

        /// <summary>The complete-package root.</summary>
        public string ModsDir => ModLayout.ModsDir;

        /// <summary>BepInEx-plugin files of complete packages.</summary>
        public string ModPluginsDir => ModLayout.ModPluginsDir;

        /// <summary>Loose-file content of complete packages.</summary>
        public string ContentDir => ModLayout.ContentDir;

        /// <summary>
        /// A mod's default resource root: the package's resource directory when it
        /// has one, otherwise a directory named after the DLL next to it.
        /// </summary>
        public string DefaultResRootOf(Assembly assembly)
        {
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));

            var package = ModPackageRegistry.Of(assembly);
            // A registered package with a resource directory wins; a missing package or a null
            // ResDirectory falls through to the DLL-based path.
            if (package?.ResDirectory != null) return package.ResDirectory;

            string dll = assembly.Location;
            string dir = Path.GetDirectoryName(dll);
            // A DLL at plugins/MyMod/MyMod.dll gives plugins/MyMod/MyMod; when the directory is
            // null or empty, "." is used, so the result is relative to the working directory.
            return Path.Combine(string.IsNullOrEmpty(dir) ? "." : dir,
                                Path.GetFileNameWithoutExtension(dll));
        }

        internal void EnsureDirectories()
        {
            // CreateDirectory also creates missing parents and does nothing for an existing
            // directory, so repeated calls are harmless; CLRoot, ModPluginsDir and ContentDir are
            // not created here.
            Directory.CreateDirectory(ConfigDir);
            Directory.CreateDirectory(StateDir);
            Directory.CreateDirectory(ModsDir);
        }
    }
}
