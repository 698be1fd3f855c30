/*
 * Keeps the declared settings groups, one per mod id, with ids matched regardless of case. Declare
 * creates or extends a group, lets the caller fill it, and then binds it to the config file.
 * Groups caches a view sorted by Order, and that cache is dropped whenever a new group is added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CradleLoader.Settings
{
    /// <summary>
    /// The Mod Settings registry. Mods describe their options with a declarative [CLSettingGroup]
    /// class of [CLSetting] fields; each declared group is bound to the config file by SettingsStore.
    /// </summary>
    public class SettingsAPI
    {
        private readonly List<SettingGroup> groups = new List<SettingGroup>();
        private readonly Dictionary<string, SettingGroup> byModId = new Dictionary<string, SettingGroup>(StringComparer.OrdinalIgnoreCase);
        private IReadOnlyList<SettingGroup> sortedGroups;

        internal SettingsAPI()
        {
        }

        internal int Declare(string modId, string displayName, int order, Assembly owner,
            Func<SettingGroup, int> populate)
        {
            // A later declaration for a known mod id adds to the same group. The group's Order and
            // owning assembly stay as they were first given.
            bool extending = byModId.TryGetValue(modId, out SettingGroup group);
            if (!extending)
            {
                group = new SettingGroup(modId, displayName) { Order = order, OwnerAssembly = owner };
            }
            else if (!string.IsNullOrEmpty(displayName))
            {
                group.DisplayName = displayName;
            }

            int added = populate(group);
            // A new group that received no settings is never registered. An existing group that
            // gained nothing is not bound again.
            if (added == 0) return 0;

            if (!extending)
            {
                byModId[modId] = group;
                groups.Add(group);
                // Clearing the cache makes the next read of Groups sort again. OrderBy is stable,
                // so groups with equal Order keep the order they were declared in.
                sortedGroups = null;
            }

            // Runs on every call that adds settings, so an extended group is bound again with its
            // new settings included.
            SettingsStore.Bind(group);
            return added;
        }

        /// <summary>Groups in page order (CradleLoader's own options first).</summary>
        internal IReadOnlyList<SettingGroup> Groups =>
            sortedGroups ?? (sortedGroups = groups.OrderBy(g => g.Order).ToList());

        /// <summary>Every setting.</summary>
        internal IEnumerable<SettingDefinition> AllSettings => groups.SelectMany(g => g.Settings);

        /// <summary>Writes all settings to the config file now.</summary>
        public void Save() => SettingsStore.Commit(retakeSnapshot: false);
    }
}
