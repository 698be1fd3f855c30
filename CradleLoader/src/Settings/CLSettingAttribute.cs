/*
 * Defines the two attributes a mod uses to declare settings. One goes on a static class and names
 * the owning mod and the group. The other goes on each static field and carries that field's
 * label, limits, choices, order and change callback. Both only hold data.
 */
using System;

namespace CradleLoader.Settings
{
    /// <summary>Marks a static field of a [CLSettingGroup] class as a Mod Settings option.</summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
    public sealed class CLSettingAttribute : Attribute
    {
        /// <summary>
        /// Only the label is required; every other value is set by named arguments. Min defaults to
        /// 0 and has no not-given marker, so only Max and Step can show, through NaN, that they
        /// were left out.
        /// </summary>
        public CLSettingAttribute(string label)
        {
            // Id has no default and stays null unless set; CLSettings sets no Id on any field.
            Label = label;
        }

        /// <summary>Display label; may be "&&key" for localization.</summary>
        public string Label { get; }

        /// <summary>Config key of the option.</summary>
        public string Id { get; set; }

        /// <summary>Description shown with the option.</summary>
        public string Description { get; set; }

        /// <summary>Comment written with the option's entry in the config file.</summary>
        public string Comment { get; set; }

        /// <summary>Lowest selectable value of a numeric option.</summary>
        public double Min { get; set; }

        /// <summary>Highest selectable value of a numeric option; NaN when not given.</summary>
        public double Max { get; set; } = double.NaN;

        /// <summary>Snap interval of a numeric option; NaN when not given.</summary>
        public double Step { get; set; } = double.NaN;

        /// <summary>Longest allowed text; -1 for unlimited.</summary>
        public int MaxLength { get; set; } = -1;

        /// <summary>Choice strings; "&&key" entries are localized at display time.</summary>
        public string[] Choices { get; set; }

        /// <summary>Position of the option within its group.</summary>
        public int Order { get; set; }

        /// <summary>Name of a static method of the group class called after the value changes.</summary>
        public string OnChanged { get; set; }
    }

    /// <summary>Marks a static class whose [CLSetting] fields form one Mod Settings group.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class CLSettingGroupAttribute : Attribute
    {
        /// <summary>
        /// displayName may be null. SettingsAPI.Declare keeps an existing group's title when a
        /// later declaration passes null or empty.
        /// </summary>
        public CLSettingGroupAttribute(string modId, string displayName = null)
        {
            // SettingsAPI keys groups by this id and ignores case, so "cl" and "CL" land in the
            // same group.
            ModId = modId;
            DisplayName = displayName;
        }

        /// <summary>Id of the mod that owns the group.</summary>
        public string ModId { get; }

        /// <summary>Group title; may be "&&key" for localization.</summary>
        public string DisplayName { get; }

        /// <summary>Position of the group on the page.</summary>
        public int Order { get; set; }

        /// <summary>Name of a static method of the group class called after the values are loaded.</summary>
        public string OnLoaded { get; set; }
    }
}
