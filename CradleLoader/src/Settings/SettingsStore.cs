/*
 * Keeps each mod's settings in a BepInEx config file per mod id and runs a save-or-revert cycle
 * over them. Bind attaches a group's settings to entries in its mod's file, which is opened on
 * first use and cached by mod id. A snapshot records every setting's value, Commit writes values
 * into entries and saves all cached files, and Revert puts the snapshot values back. Revert only
 * restores what the last Snapshot recorded, and savedSinceSnapshot tells it whether the files
 * already hold newer values that it must overwrite.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;

namespace CradleLoader.Settings
{
    /// <summary>
    /// Reads and writes the mods' own configuration through BepInEx: one <c>.cfg</c> file per
    /// mod id, in the loader's config directory.
    /// </summary>
    internal static class SettingsStore
    {
        /// <summary>
        /// Every setting of every mod goes into this one section of that mod's file.
        /// </summary>
        private const string Section = "Settings";

        /// <summary>
        /// Set when Commit saved without retaking the snapshot, so the files hold values newer than
        /// the snapshot; cleared by Snapshot and by Revert after it rewrites the files.
        /// </summary>
        private static bool savedSinceSnapshot;

        /// <summary>
        /// Keyed by mod id without regard to case, so "MyMod" and "mymod" share one file; WriteAll
        /// saves every file held here.
        /// </summary>
        private static readonly Dictionary<string, ConfigFile> files =
            new Dictionary<string, ConfigFile>(StringComparer.OrdinalIgnoreCase);

        // What every setting held when the last snapshot was taken.
        private static readonly Dictionary<SettingDefinition, object> snapshot =
            new Dictionary<SettingDefinition, object>();

        /// <summary>
        /// Opens the mod's config file, binds every not yet bound setting of the group to an
        /// entry in it (loading the stored value, where there is one), and writes the file back
        /// out once so that it exists.
        /// </summary>
        internal static void Bind(SettingGroup group)
        {
            ConfigFile file;
            // If the file cannot be opened, the group's definitions are left unbound and keep a
            // null Entry.
            try { file = GetFile(group.ModId); }
            catch (Exception ex)
            {
                CLAPI.Errors.Report(ex, "opening the config file of " + group.ModId
                    + " (this group will not be saved)");
                return;
            }

            foreach (SettingDefinition definition in group.Settings)
            {
                // Skipping definitions that already have an entry lets Bind run again on the same
                // group without binding twice.
                if (definition.Entry != null)
                    continue; // Already bound.
                try
                {
                    // Entry is assigned before LoadFromConfig runs; a failure in either is
                    // reported for this setting alone and the loop moves on.
                    definition.Entry = definition.BindTo(file, Section);
                    definition.LoadFromConfig();
                }
                catch (Exception ex)
                {
                    CLAPI.Errors.Report(ex, "binding the setting " + group.ModId + "." + definition.Id
                        + " (this entry will not be saved)");
                }
            }

            // Written once after the loop, since SaveOnConfigSet is off for files made by GetFile.
            try { file.Save(); }
            catch (Exception ex) { CLAPI.Errors.Report(ex, "writing out the default config of " + group.ModId); }
        }

        /// <summary>
        /// Takes the before-picture of every value; <see cref="Revert"/> puts the values back
        /// where this picture has them.
        /// </summary>
        internal static void Snapshot()
        {
            snapshot.Clear();
            savedSinceSnapshot = false;

            // Covers all settings, not only those bound to an entry.
            foreach (SettingDefinition definition in CLAPI.Settings.AllSettings)
                snapshot[definition] = definition.BoxedValue;
        }

        /// <summary>
        /// Writes every definition's value back into its entry, writes the files, and - unless
        /// told otherwise - takes a fresh <see cref="Snapshot"/>.
        /// </summary>
        internal static void Commit(bool retakeSnapshot = true)
        {
            WriteAll();
            // Without a fresh snapshot, a later Revert goes back to values from before this commit
            // and must rewrite the files.
            if (retakeSnapshot)
                Snapshot();
            else
                savedSinceSnapshot = true;
        }

        private static void WriteAll()
        {
            foreach (SettingDefinition definition in CLAPI.Settings.AllSettings)
            {
                try { definition.SaveToConfig(); }
                catch (Exception ex)
                {
                    CLAPI.Errors.Report(ex, "storing " + definition.RowKey + " into its config entry");
                }
            }

            // Only files opened through GetFile are saved here.
            foreach (KeyValuePair<string, ConfigFile> entry in files)
            {
                try { entry.Value.Save(); }
                catch (Exception ex)
                {
                    CLAPI.Errors.Report(ex, "saving the config of " + entry.Key);
                }
            }
        }

        /// <summary>
        /// Puts every value that differs back to the before-picture.
        /// </summary>
        internal static void Revert()
        {
            foreach (KeyValuePair<SettingDefinition, object> entry in snapshot)
            {
                // Equals compares boxed values by content, so a boxed 5 equals another boxed 5 and
                // an unchanged setting is not applied again.
                if (!Equals(entry.Key.BoxedValue, entry.Value))
                    entry.Key.Apply(entry.Value, true);
            }

            // A save since the snapshot left other values in the files; write the restored ones.
            if (savedSinceSnapshot)
            {
                WriteAll();
                savedSinceSnapshot = false;
            }
        }

        private static ConfigFile GetFile(string modId)
        {
            ConfigFile file;
            if (files.TryGetValue(modId, out file))
                return file;

            // One file per mod id, named by it; AutoSave is switched off - writes happen on save.
            Directory.CreateDirectory(CLAPI.Paths.ConfigDir);
            string path = Path.Combine(CLAPI.Paths.ConfigDir, modId + ".cfg");
            // With saveOnInit false, the constructor does not write the file, so Bind's Save is
            // the first write.
            file = new ConfigFile(path, saveOnInit: false)
            {
                SaveOnConfigSet = false
            };
            files[modId] = file;
            return file;
        }
    }
}
