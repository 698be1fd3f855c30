/*
 * Stand-in for BepInEx.Configuration: .cfg files of [Section] blocks and "Key = Value" lines, read
 * when a file is opened and written on Save. Values not yet bound are kept, so a later Bind gets them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) { return other != null && Section == other.Section && Key == other.Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section, Key).GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, object acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public object AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() { return ConfigFile.Serialize(BoxedValue, SettingType); }
        public void SetSerializedValue(string value)
        {
            // A value that fails to parse is dropped silently here, whereas BepInEx logs a warning
            // that names the setting.
            try { BoxedValue = ConfigFile.Deserialize(value, SettingType); }
            catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                // The description's AcceptableValues are never applied, whereas BepInEx clamps the
                // value to them before this comparison.
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public IEnumerable<ConfigDefinition> Keys => entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            // This stub does not check whether T can be converted, whereas BepInEx throws for a
            // type its TOML converter does not support. A later Bind of the same key with another
            // type fails only at this cast.
            if (entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            if (orphans.TryGetValue(configDefinition, out var text))
            {
                orphans.Remove(configDefinition);
                try { entry.BoxedValue = Deserialize(text, typeof(T)); }
                catch (Exception) { }
            }
            entries[configDefinition] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entries.TryGetValue(new ConfigDefinition(section, key), out var found);
            entry = found as ConfigEntry<T>;
            return entry != null;
        }

        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                var split = line.IndexOf('=');
                if (split < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                var value = line.Substring(split + 1).Trim();
                if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                else orphans[definition] = value;
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            var all = entries.Keys.Concat(orphans.Keys).GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal);
            foreach (var section in all)
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var definition in section)
                {
                    if (entries.TryGetValue(definition, out var entry))
                    {
                        if (entry.Description.Description.Length > 0) text.Append("## ").Append(entry.Description.Description.Replace("\n", "\n## ")).Append('\n');
                        text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                        text.Append("# Default value: ").Append(Serialize(entry.DefaultValue, entry.SettingType)).Append('\n');
                        text.Append(definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                    }
                    else
                    {
                        text.Append(definition.Key).Append(" = ").Append(orphans[definition]).Append("\n\n");
                    }
                }
            }
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        /// <summary>
        /// Formats with the invariant culture or the type's TypeConverter. BepInEx's TOML converter
        /// differs: for example, it writes booleans in lower case and escapes strings. So a string
        /// holding a line break is written over two lines here.
        /// </summary>
        internal static string Serialize(object value, Type type)
        {
            if (value == null) return "";
            if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
            return TypeDescriptor.GetConverter(type).ConvertToInvariantString(value) ?? value.ToString();
        }

        internal static object Deserialize(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }
}
