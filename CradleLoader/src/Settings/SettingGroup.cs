/*
 * One mod's group of options, as SettingsAPI.Declare builds it: the owning mod id, its title, its
 * place on the page, the assembly that declared it and its options in row order. The loader's own
 * group is the one its own assembly declared.
 */
using System.Collections.Generic;
using System.Reflection;

namespace CradleLoader.Settings
{
    /// <summary>A titled list of options belonging to one mod id.</summary>
    internal sealed class SettingGroup
    {
        internal SettingGroup(string modId, string displayName)
        {
            ModId = modId;
            DisplayName = displayName;
        }

        /// <summary>Id of the mod, which also names its config file.</summary>
        internal string ModId { get; }

        /// <summary>Group title; may be "&&key" for localization, or null.</summary>
        internal string DisplayName { get; set; }

        /// <summary>Position of the group on the page.</summary>
        internal int Order { get; set; }

        internal Assembly OwnerAssembly { get; set; }

        /// <summary>The options, in row order.</summary>
        internal List<SettingDefinition> Settings { get; } = new List<SettingDefinition>();

        /// <summary>True for the group CradleLoader itself declared.</summary>
        internal bool IsLoaderGroup => OwnerAssembly == typeof(SettingGroup).Assembly;

        /// <summary>The localized title, or the mod id when the group has none.</summary>
        internal string DisplayTitle => string.IsNullOrEmpty(DisplayName) ? ModId : CLAPI.Localization.Text(DisplayName);
    }
}
