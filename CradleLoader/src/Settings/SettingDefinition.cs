/*
 * Models each option as a typed definition whose value sits in a box held by the base class. The
 * generic layer unboxes that value, falls back to the default, and binds the option to a BepInEx
 * config entry under its Id. Each subclass narrows stored values through Coerce by clamping
 * ranges, clamping indices or cutting text. ChoiceSetting and EnumSetting also expose their
 * options by index through IChoiceSetting, so a menu can handle both the same way.
 */
using System;
using BepInEx.Configuration;

namespace CradleLoader.Settings
{
    /// <summary>
    /// The untyped side of an option: its texts, the box its value sits in and its config entry.
    /// </summary>
    internal abstract class SettingDefinition
    {
        private object boxed;

        private protected SettingDefinition(string id, string label, object defaultValue)
        {
            Id = id;
            Label = label;
            DefaultValue = defaultValue;
            boxed = defaultValue;
        }

        /// <summary>Config key of the option.</summary>
        public string Id { get; }

        /// <summary>Display label; may be "&&key" for localization.</summary>
        public string Label { get; }

        /// <summary>Description shown with the option; may be "&&key" for localization.</summary>
        public string Description { get; internal set; }

        /// <summary>Comment written with the option's entry in the config file.</summary>
        public string Comment { get; internal set; }

        public object DefaultValue { get; }

        /// <summary>
        /// The stored value. Setting it goes through Apply and so announces a change like any edit.
        /// </summary>
        public object BoxedValue
        {
            get { return boxed; }
            set { Apply(value, true); }
        }

        /// <summary>The config entry, null until SettingsStore.Bind has bound the option.</summary>
        internal ConfigEntryBase Entry { get; set; }

        /// <summary>"modId.Id", naming the option's row and the option in log lines.</summary>
        internal string RowKey { get; set; }

        internal string DisplayLabel => CLAPI.Localization.Text(Label);

        internal string DisplayDescription => CLAPI.Localization.Text(Description);

        /// <summary>
        /// Raised after the value changed; the flag tells whether the change is announced to the
        /// owning mod (false while the stored value is being loaded).
        /// </summary>
        internal event Action<bool> Changed;

        internal abstract ConfigEntryBase BindTo(ConfigFile file, string section);

        /// <summary>Takes the entry's value, quietly.</summary>
        internal void LoadFromConfig()
        {
            if (Entry != null) Apply(Entry.BoxedValue, false);
        }

        internal void SaveToConfig()
        {
            if (Entry != null) Entry.BoxedValue = boxed;
        }

        /// <summary>
        /// Stores the coerced value; an unchanged value raises nothing.
        /// </summary>
        internal void Apply(object newValue, bool notify)
        {
            newValue = Coerce(newValue);
            if (Equals(newValue, boxed)) return;
            boxed = newValue;
            Changed?.Invoke(notify);
        }

        /// <summary>Narrows a value before it is stored; the base keeps it as it is.</summary>
        private protected virtual object Coerce(object value) => value;
    }

    /// <summary>An option that offers its values as a list of choices, picked by index.</summary>
    internal interface IChoiceSetting
    {
        /// <summary>The choices, localized.</summary>
        string[] DisplayChoices { get; }

        int SelectedIndex { get; set; }
    }

    /// <summary>A typed option definition; Value reads the stored value with proper typing.</summary>
    internal abstract class SettingDefinition<T> : SettingDefinition
    {
        private protected SettingDefinition(string id, string label, T defaultValue)
            : base(id, label, defaultValue)
        {
        }

        /// <summary>The option's current value, read by game code.</summary>
        public T Value
        {
            // If the box holds anything that is not a T, such as null or a value of another type,
            // the getter returns the default instead of throwing.
            get { return BoxedValue is T t ? t : (T)DefaultValue; }
            set { BoxedValue = value; }
        }

        internal override ConfigEntryBase BindTo(ConfigFile file, string section)
        {
            // Binds with the default and not the current value. With BepInEx this means an entry
            // already in the file keeps its stored value, and a missing entry is written with the
            // default and the comment.
            return file.Bind(section, Id, (T)DefaultValue, ConfigComment);
        }

        /// <summary>The option's comment with its line breaks normalized to "\n".</summary>
        private string ConfigComment => (Comment ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
    }

    /// <summary>An on/off option; the label toggles between two words.</summary>
    internal sealed class ToggleSetting : SettingDefinition<bool>
    {
        internal ToggleSetting(string id, string label, bool def) : base(id, label, def)
        {
        }

        /// <summary>The two words shown for the on/off states; default "OFF"/"ON".</summary>
        public string[] StateLabels { get; internal set; } = { "OFF", "ON" };

        /// <summary>StateLabels, localized.</summary>
        public string[] DisplayStateLabels => CLAPI.Localization.TextAll(StateLabels);
    }

    /// <summary>A continuous-valued option between Min and Max in steps of Step.</summary>
    internal sealed class SliderSetting : SettingDefinition<float>
    {
        internal SliderSetting(string id, string label, float def) : base(id, label, def)
        {
        }

        /// <summary>Lowest selectable value.</summary>
        public float Min { get; internal set; }

        /// <summary>Highest selectable value.</summary>
        public float Max { get; internal set; } = 1f;

        /// <summary>Snap interval.</summary>
        public float Step { get; internal set; } = 0.1f;

        private protected override object Coerce(object value)
        {
            // When Min exceeds Max there is no range, so the value passes through unchanged.
            if (value is float f && Min <= Max)
            {
                // NaN is replaced by the default because Math.Max and Math.Min would carry NaN
                // through. With Min 0.5 and Max 16, 20 becomes 16 and 0.1 becomes 0.5.
                return float.IsNaN(f) ? DefaultValue : Math.Min(Math.Max(f, Min), Max);
            }

            return value;
        }
    }

    /// <summary>An integer option between Min and Max in steps of Step.</summary>
    internal sealed class IntSetting : SettingDefinition<int>
    {
        internal IntSetting(string id, string label, int def) : base(id, label, def)
        {
        }

        /// <summary>Lowest selectable value.</summary>
        public int Min { get; internal set; }

        /// <summary>Highest selectable value.</summary>
        public int Max { get; internal set; } = 100;

        /// <summary>Amount the arrow keys change the value by.</summary>
        public int Step { get; internal set; } = 1;

        private protected override object Coerce(object value)
        {
            if (value is int i && Min <= Max)
            {
                // With the defaults 0 and 100, -5 becomes 0 and 250 becomes 100.
                return Math.Min(Math.Max(i, Min), Max);
            }

            return value;
        }
    }

    /// <summary>A choice among fixed string options; the Value is the selected index.</summary>
    internal sealed class ChoiceSetting : SettingDefinition<int>, IChoiceSetting
    {
        internal ChoiceSetting(string id, string label, string[] choices, int def) : base(id, label, def)
        {
            Choices = choices;
        }

        /// <summary>Choice strings; a "&&key" entry is localized at display time.</summary>
        public string[] Choices { get; }

        private protected override object Coerce(object value)
        {
            // Clamps the index into the list. With three choices, -1 becomes 0 and 7 becomes 2.
            // With no choices the value is left as it is.
            return value is int i && Choices != null && Choices.Length > 0
                ? Math.Min(Math.Max(i, 0), Choices.Length - 1)
                : value;
        }

        string[] IChoiceSetting.DisplayChoices => CLAPI.Localization.TextAll(Choices);

        int IChoiceSetting.SelectedIndex
        {
            get { return Value; }
            // Indices outside the list are ignored rather than clamped, so stepping past either
            // end leaves the selection unchanged.
            set { if (value >= 0 && value < Choices.Length) Value = value; }
        }
    }

    /// <summary>An option over an enum's values.</summary>
    internal sealed class EnumSetting<TEnum> : SettingDefinition<TEnum>, IChoiceSetting where TEnum : struct, Enum
    {
        internal EnumSetting(string id, string label, TEnum def, string[] choices) : base(id, label, def)
        {
            // Enum.GetValues and Enum.GetNames list the members in the same order, by underlying
            // value. That makes index i of the default Choices name Values[i].
            Values = (TEnum[])Enum.GetValues(typeof(TEnum));
            Choices = choices ?? Enum.GetNames(typeof(TEnum));
        }

        /// <summary>The selectable values, in declaration order.</summary>
        public TEnum[] Values { get; }

        /// <summary>The choice strings; "&&key" entries are localized at display time.</summary>
        public string[] Choices { get; }

        string[] IChoiceSetting.DisplayChoices => CLAPI.Localization.TextAll(Choices);

        int IChoiceSetting.SelectedIndex
        {
            // IndexOf returns -1 when the stored value is not in Values, such as an undefined
            // number cast to the enum. Math.Max then reports the first choice.
            get { return Math.Max(0, Array.IndexOf(Values, Value)); }
            set { if (value >= 0 && value < Values.Length) Value = Values[value]; }
        }
    }

    /// <summary>A free-text option.</summary>
    internal sealed class TextSetting : SettingDefinition<string>
    {
        /// <summary>
        /// A null default becomes empty text, just as Coerce turns a null value into empty text, so
        /// the config binding never gets a null default.
        /// </summary>
        internal TextSetting(string id, string label, string def) : base(id, label, def ?? "")
        {
        }

        /// <summary>Longest allowed text; -1 for unlimited.</summary>
        public int MaxLength { get; internal set; } = -1;

        private protected override object Coerce(object value)
        {
            if (value == null) return "";
            // A MaxLength of -1 skips truncation. With MaxLength 5, "abcdefgh" is cut to "abcde".
            if (value is string s && MaxLength >= 0 && s.Length > MaxLength)
            {
                return s.Substring(0, MaxLength);
            }

            return value;
        }
    }
}
