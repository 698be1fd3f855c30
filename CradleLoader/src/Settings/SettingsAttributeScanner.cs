/*
 * Turns every [CLSettingGroup] class of the plugin assemblies into a settings group. Each
 * [CLSetting] static field becomes the option its field type calls for (bool a toggle, float a
 * slider, int a number or, with Choices, a choice, an enum an enum choice, string a text), in
 * Order and then declaration order, with the field's initial value as the default. After
 * SettingsAPI.Declare has bound and loaded the group, the loaded values are written back into the
 * fields, the group's OnLoaded method runs, and every later change is written into its field and
 * announced through the option's OnChanged method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CradleLoader.Settings
{
    internal static class SettingsAttributeScanner
    {
        private const BindingFlags StaticMembers =
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static void ScanAll()
        {
            foreach (Assembly asm in CLAPI.Modules.PluginAssemblies)
            {
                foreach (Type type in CLAPI.Types.Of(asm))
                {
                    var group = type.GetCustomAttribute<CLSettingGroupAttribute>();
                    if (group == null) continue;
                    // One broken group is reported and the others are still declared.
                    try { Declare(type, group); }
                    catch (Exception ex) { CLAPI.Errors.Report(ex, "declaring the settings of " + type.FullName); }
                }
            }
        }

        private static void Declare(Type type, CLSettingGroupAttribute group)
        {
            // Order first; fields with the same Order keep their declaration order.
            var fields = type.GetFields(StaticMembers)
                .Select(f => (Field: f, Attribute: f.GetCustomAttribute<CLSettingAttribute>()))
                .Where(f => f.Attribute != null && !f.Field.IsInitOnly && !f.Field.IsLiteral)
                .OrderBy(f => f.Attribute.Order).ThenBy(f => f.Field.MetadataToken)
                .ToList();

            var declared = new List<(FieldInfo Field, SettingDefinition Setting, MethodInfo OnChanged)>();
            CLAPI.Settings.Declare(group.ModId, group.DisplayName, group.Order, type.Assembly, settingGroup =>
            {
                foreach (var (field, attribute) in fields)
                {
                    SettingDefinition setting = Create(field, attribute);
                    if (setting == null)
                    {
                        Plugin.Logger.LogWarning($"[CradleLoader.Settings] {type.FullName}.{field.Name}: a [CLSetting] field of type {field.FieldType.Name} is not supported.");
                        continue;
                    }
                    setting.Description = attribute.Description;
                    setting.Comment = attribute.Comment;
                    setting.RowKey = group.ModId + "." + setting.Id;
                    settingGroup.Settings.Add(setting);
                    declared.Add((field, setting, Hook(type, attribute.OnChanged)));
                }
                return declared.Count;
            });

            // The loaded values go into the fields before anything is announced.
            foreach (var (field, setting, onChanged) in declared)
            {
                field.SetValue(null, setting.BoxedValue);
                setting.Changed += notify =>
                {
                    field.SetValue(null, setting.BoxedValue);
                    if (notify && onChanged != null)
                        CLAPI.Errors.Guard(() => onChanged.Invoke(null, null), "running " + type.FullName + "." + onChanged.Name);
                };
            }

            if (declared.Count > 0 && Hook(type, group.OnLoaded) is { } onLoaded)
                onLoaded.Invoke(null, null);
        }

        /// <summary>The parameterless static method a hook names, or null when none is named.</summary>
        private static MethodInfo Hook(Type type, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return type.GetMethod(name, StaticMembers, null, Type.EmptyTypes, null)
                ?? throw new MissingMethodException(type.FullName, name);
        }

        private static SettingDefinition Create(FieldInfo field, CLSettingAttribute attribute)
        {
            Type type = field.FieldType;
            string id = string.IsNullOrEmpty(attribute.Id) ? field.Name : attribute.Id;
            object value = field.GetValue(null);

            if (type == typeof(bool))
                return new ToggleSetting(id, attribute.Label, (bool)value);
            if (type == typeof(float))
            {
                var slider = new SliderSetting(id, attribute.Label, (float)value) { Min = (float)attribute.Min };
                if (!double.IsNaN(attribute.Max)) slider.Max = (float)attribute.Max;
                if (!double.IsNaN(attribute.Step)) slider.Step = (float)attribute.Step;
                return slider;
            }
            if (type == typeof(int))
            {
                if (attribute.Choices != null)
                    return new ChoiceSetting(id, attribute.Label, attribute.Choices, (int)value);
                var number = new IntSetting(id, attribute.Label, (int)value) { Min = (int)attribute.Min };
                if (!double.IsNaN(attribute.Max)) number.Max = (int)attribute.Max;
                if (!double.IsNaN(attribute.Step)) number.Step = (int)attribute.Step;
                return number;
            }
            if (type.IsEnum)
            {
                return (SettingDefinition)Activator.CreateInstance(typeof(EnumSetting<>).MakeGenericType(type),
                    BindingFlags.Instance | BindingFlags.NonPublic, null,
                    new object[] { id, attribute.Label, value, attribute.Choices }, null);
            }
            if (type == typeof(string))
                return new TextSetting(id, attribute.Label, (string)value) { MaxLength = attribute.MaxLength };
            return null;
        }
    }
}
