/*
 * Enables or disables a package by renaming its source file or folder to add or remove a
 * '.disabled' suffix. The package's path and flag are updated only after the move succeeds.
 */
using System;
using System.IO;
using BepInEx;

namespace CradleLoader.Loader.Packages;

// The package toggling: ".disabled" added to or removed from the source's name.
internal static class ModPackageToggle
{
    /// <summary>Renames the package's source.</summary>
    internal static bool SetEnabled(ModPackage package, bool enabled, out string error)
    {
        // If the package is already in the requested state, nothing is renamed and the call
        // succeeds.
        if (package.Enabled == enabled)
        {
            error = null;
            return true;
        }

        string path = package.SourcePath;
        string target = enabled ? ModLayout.StripSuffix(path, ".disabled") : path + ".disabled";
        // Refuses to overwrite: disabling 'Foo.zip' fails if 'Foo.zip.disabled' already exists as
        // a file or folder.
        if (File.Exists(target) || Directory.Exists(target))
        {
            error = $"\"{Path.GetFileName(target)}\" already exists.";
            return false;
        }

        try
        {
            if (package.IsFolder) Directory.Move(path, target);
            else File.Move(path, target);
        }
        catch (Exception exception)
        {
            // The exception message is returned to the caller as well as logged, and the package
            // is left unchanged.
            error = exception.Message;
            Plugin.Logger.LogWarning($"[CradleLoader] Failed to toggle mod package \"{Path.GetFileName(path)}\": {exception.Message}");
            return false;
        }

        package.SourcePath = target;
        package.Enabled = enabled;
        error = null;
        return true;
    }
}
