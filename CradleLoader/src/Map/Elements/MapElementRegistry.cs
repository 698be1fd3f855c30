/*
 * Collects mod-defined map elements and creates them on demand. Initialize scans every plugin
 * assembly for MapElement subclasses marked with CLMapElement, checks the class, its prefix and
 * its parameter properties, and keeps one Registration for each accepted class. It also registers
 * the CL_MAP_ELEMENT_CHECK event command once. TryCreate, called from the patched label point
 * factory, matches a label key against the registered prefixes and builds a MapElementLp for it. A
 * prefix that overlaps a vanilla prefix or one registered earlier is rejected, so scan order
 * decides which mod keeps a contested prefix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Core.Logging.Interpolation;
using CradleLoader.Errors;
using CradleLoader.Events;
using m2d;
using XX;

namespace CradleLoader.Map.Elements
{
    internal static class MapElementRegistry
    {
        /// <summary>
        /// Immutable record of one accepted element class: its prefix, owning mod name, display
        /// text, preview data and scanned parameters.
        /// </summary>
        internal sealed class Registration
        {
            internal Registration(Type type, string prefix, string modName, string displayName, string category, string description, string previewPxls, string previewPose, IReadOnlyList<ParamInfo> parameters)
            {
                this.Type = type;
                this.Prefix = prefix;
                this.ModName = modName;
                this.DisplayName = displayName;
                this.Category = category;
                this.Description = description;
                this.PreviewPxls = previewPxls;
                this.PreviewPose = previewPose;
                this.Params = parameters;
            }

            internal Type Type { get; }

            internal string Prefix { get; }

            internal string ModName { get; }

            internal string DisplayName { get; }

            internal string Category { get; }

            internal string Description { get; }

            internal string PreviewPxls { get; }

            internal string PreviewPose { get; }

            internal IReadOnlyList<ParamInfo> Params { get; }
        }

        /// <summary>
        /// One public property bound to a METADATA key; MapElementLp.FillParams converts the key's
        /// value and sets it through Property.
        /// </summary>
        internal sealed class ParamInfo
        {
            internal ParamInfo(PropertyInfo property, string key, string description)
            {
                this.Property = property;
                this.Key = key;
                this.Description = description;
            }

            internal PropertyInfo Property { get; }

            internal string Key { get; }

            internal string Description { get; }
        }

        private const string Tag = "[CradleLoader.Map.Elements]";

        internal const string CheckCommandName = "CL_MAP_ELEMENT_CHECK";

        /// <summary>
        /// Requires at least one character, and only ASCII letters, digits and underscores; an
        /// empty prefix never matches.
        /// </summary>
        private static readonly Regex PrefixPattern =
            new Regex("^[A-Za-z0-9_]+$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Headers the vanilla factory dispatches on.
        /// </summary>
        private static readonly string[] VanillaHeaders =
        {
            "Breakable", "THunt", "Effector", "Particle", "PuzzBarrier", "SwitchContainer",
            "Treasure", "Check", "Thunder", "Supply", "ThroughTuto", "Extender", "Carrier",
            "Hame", "PuzzMato", "WaterSlicer", "Water", "Timer", "Wind", "Activator",
            "DrawBridgeContainer", "Branko", "WarpConnection", "Summon", "CheckDecline",
            "Museum", "MuseumEvac", "SacredMist", "SneakingMG", "Cannon", "Syabon",
            "SGWall", "Libra", "SubMapFade", "Decline", "WalkDecline", "FootTypeRepl",
            "Tuto", "FakeDeclare", "Focus", "ChipSw"
        };

        /// <summary>Prefixes the vanilla factory dispatches on that are not header-exact.</summary>
        private static readonly string[] VanillaStartOrExact =
        {
            "Exit", "SmnC_", "FishPond", "MgmBunny", "LaboStealth", "LaboGen", "MGFarm",
            "start", "Ev_"
        };

        /// <summary>
        /// Kept in acceptance order; TryCreate and the conflict checks walk it in this order.
        /// </summary>
        private static readonly List<Registration> registrations = new List<Registration>();

        /// <summary>
        /// Set once EventCommandRegistry.Add succeeds, so later Initialize calls do not add the
        /// command again; a failed Add is tried again on the next call.
        /// </summary>
        private static bool commandRegistered;

        internal static IReadOnlyList<Registration> Registered
        {
            // Built fresh on each read as a sorted copy, so callers cannot change the list. The
            // ordinal sort puts "B" before "a".
            get => registrations.OrderBy(r => r.Prefix, StringComparer.Ordinal).ToArray();
        }

        /// <summary>The live elements of one map.</summary>
        internal static IReadOnlyList<MapElement> LiveElements(Map2d map)
        {
            // Live spans every map, so the filter keeps only label points on this map whose
            // element was created.
            return MapElementLp.Live
                .Where(lp => lp.Mp == map && lp.Element != null)
                .Select(lp => lp.Element)
                .ToArray();
        }

        /// <summary>
        /// Scans every assembly the API saw and registers the MapElement subclasses that
        /// carry CLMapElement.
        /// </summary>
        internal static void Initialize()
        {
            // Clearing first lets a repeated Initialize rebuild from scratch instead of rejecting
            // every prefix as a clash with itself.
            registrations.Clear();

            foreach (Assembly assembly in CLAPI.Modules.PluginAssemblies)
            {
                // Falls back to the assembly name when no mod name is known. This source labels
                // every error and becomes ModName.
                string source = CradleLoader.Loader.ModulesAPI.ModNameOf(assembly) ?? assembly.GetName().Name;

                foreach (Type type in CLAPI.Types.Of(assembly))
                {
                    try
                    {
                        // With inherit false, only classes carrying the attribute directly are
                        // registered; a subclass of a marked class needs its own attribute.
                        CLMapElementAttribute attribute = type.GetCustomAttribute<CLMapElementAttribute>(false);
                        if (attribute == null)
                            continue;

                        TryRegister(type, attribute, source);
                    }
                    catch (Exception exception)
                    {
                        // A class that throws while being scanned is reported and skipped, and the
                        // scan continues with the next type.
                        CLAPI.Errors.Report(exception, "scanning map element class " + type.FullName + " from " + source);
                    }
                }
            }

            if (!commandRegistered)
            {
                commandRegistered = EventCommandRegistry.Add(
                    CheckCommandName,
                    HandleCheck,
                    "CradleLoader.Map",
                    Tag + " " + CheckCommandName);
            }

            Plugin.Logger.LogInfo($"{Tag} Registered {registrations.Count} map element(s).");
        }

        /// <summary>
        /// The label-point factory installed by Patch_NelM2DBase_ctor_MapElements.
        /// Returns null for keys that are not ours, so the caller can chain to vanilla.
        /// </summary>
        internal static M2LabelPoint TryCreate(string key, M2MapLayer lay)
        {
            if (key == null || registrations.Count == 0)
                return null;

            foreach (Registration registration in registrations)
            {
                // The first registration whose prefix TX.headerIs accepts for the key, with '_' as
                // separator, is used. A null return lets the caller fall back to the vanilla
                // factory.
                if (TX.headerIs(key, registration.Prefix, 0, '_', true, false))
                    return new MapElementLp(key, lay, registration);
            }

            return null;
        }

        private static EventCommandResult HandleCheck(string[] args)
        {
            // The single argument is the id written by SetupCheck; a missing or non-numeric one is
            // an error.
            if (args == null || args.Length == 0 || !int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
                return EventCommandResult.Error;

            MapElementLp lp = MapElementLp.Find(id);
            if (lp == null)
                return EventCommandResult.Error;

            // Also an error when the label point exists but its element is null or not entered.
            return lp.InvokeCheck() ? EventCommandResult.Done : EventCommandResult.Error;
        }

        private static void TryRegister(Type type, CLMapElementAttribute attribute, string source)
        {
            string who = "[CLMapElement] " + type.FullName + " (" + source + ")";

            // The checks stop at the first failure, and each rejection is logged against the
            // owning mod.
            if (!typeof(MapElement).IsAssignableFrom(type))
            {
                ErrorLog.ReportContent(source, Tag + " " + who + " is rejected: it must derive from MapElement.");
                return;
            }
            if (type.IsAbstract)
            {
                ErrorLog.ReportContent(source, Tag + " " + who + " is rejected: the class is abstract.");
                return;
            }
            // GetConstructor with EmptyTypes finds only a public parameterless constructor, which
            // Activator.CreateInstance in MapElementLp needs.
            if (type.GetConstructor(Type.EmptyTypes) == null)
            {
                ErrorLog.ReportContent(source, Tag + " " + who + " is rejected: it needs a public parameterless constructor.");
                return;
            }

            // A null prefix becomes empty and then fails the pattern below.
            string prefix = attribute.Prefix ?? "";
            if (!PrefixPattern.IsMatch(prefix))
            {
                ErrorLog.ReportContent(source, Tag + " " + who + " is rejected: the prefix '" + prefix + "' must be letters, digits or underscores.");
                return;
            }
            if (prefix.StartsWith("Exit", StringComparison.Ordinal))
            {
                ErrorLog.ReportContent(source, Tag + " " + who + " is rejected: the prefix '" + prefix + "' cannot start with Exit.");
                return;
            }
            string vanillaConflict = FindVanillaConflict(prefix);
            if (vanillaConflict != null)
            {
                ErrorLog.ReportContent(source, Tag + " " + who + " is rejected: the prefix '" + prefix + "' conflicts with the vanilla prefix '" + vanillaConflict + "'.");
                return;
            }
            // Only earlier registrations are compared, so of two clashing mods the one scanned
            // first keeps its prefix.
            foreach (Registration other in registrations)
            {
                if (Overlaps(prefix, other.Prefix))
                {
                    ErrorLog.ReportContent(source, Tag + " " + who + " is rejected: the prefix '" + prefix + "' conflicts with '" + other.Prefix + "' from " + other.ModName + ".");
                    return;
                }
            }

            // A bad parameter is skipped on its own; the class is still registered.
            IReadOnlyList<ParamInfo> parameters = ScanParams(type, who, source);

            registrations.Add(new Registration(
                type,
                prefix,
                source,
                attribute.DisplayName ?? type.Name,
                attribute.Category ?? "Mod",
                attribute.Description,
                attribute.PreviewPxls,
                attribute.PreviewPose,
                parameters));
        }

        private static IReadOnlyList<ParamInfo> ScanParams(Type type, string who, string source)
        {
            List<ParamInfo> result = new List<ParamInfo>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                // Unlike the class attribute, this lookup uses inherit true, and GetProperties
                // also returns public properties declared on base classes.
                CLElementParamAttribute attribute = property.GetCustomAttribute<CLElementParamAttribute>(true);
                if (attribute == null)
                    continue;

                string key = attribute.Key ?? "";
                if (key.Length == 0)
                {
                    ErrorLog.ReportContent(source, Tag + " " + who + ": parameter on '" + property.Name + "' is skipped: the key is empty.");
                    continue;
                }
                // GetSetMethod with no arguments returns only a public setter, so a property with
                // a private set is skipped.
                if (property.GetIndexParameters().Length != 0 || !property.CanRead || property.GetSetMethod() == null)
                {
                    ErrorLog.ReportContent(source, Tag + " " + who + ": parameter '" + key + "' is skipped: it needs a public getter and setter.");
                    continue;
                }
                if (!IsSupportedParamType(property.PropertyType))
                {
                    ErrorLog.ReportContent(source, Tag + " " + who + ": parameter '" + key + "' is skipped: type " + property.PropertyType.Name + " is not supported.");
                    continue;
                }
                // This check comes last, so a skipped property never claims its key. Keys compare
                // ordinally, so "Speed" and "speed" are different keys.
                if (!seen.Add(key))
                {
                    ErrorLog.ReportContent(source, Tag + " " + who + ": parameter '" + key + "' is skipped: the key is used twice.");
                    continue;
                }

                result.Add(new ParamInfo(property, key, attribute.Description));
            }

            return result;
        }

        private static bool IsSupportedParamType(Type type)
        {
            return type == typeof(string) || type == typeof(int) || type == typeof(float) || type == typeof(bool) || type.IsEnum;
        }

        /// <summary>The vanilla prefix the candidate collides with, or null.</summary>
        private static string FindVanillaConflict(string prefix)
        {
            // Example: "Water_Big" overlaps the header "Water" and is rejected, while "WaterBig"
            // overlaps neither "Water" nor "WaterSlicer" and passes this loop.
            foreach (string header in VanillaHeaders)
            {
                if (Overlaps(prefix, header))
                    return header;
            }

            // Example: "Ev" is rejected because "Ev_" starts with it, and "starter" is rejected
            // because it starts with "start".
            foreach (string vanilla in VanillaStartOrExact)
            {
                // An exact match, or one followed by '_' in either direction.
                if (Overlaps(prefix, vanilla))
                    return vanilla;

                // A shorter or longer prefix than a vanilla one is also a collision.
                if (prefix.StartsWith(vanilla, StringComparison.Ordinal) || vanilla.StartsWith(prefix, StringComparison.Ordinal))
                    return vanilla;
            }

            return null;
        }

        private static bool Overlaps(string a, string b)
        {
            // The test is symmetric: the strings are equal, or one is the other plus '_' and more.
            // "Foo" and "Foo_Bar" overlap, but "Foo" and "FooBar" do not.
            return a == b
                || a.StartsWith(b + "_", StringComparison.Ordinal)
                || b.StartsWith(a + "_", StringComparison.Ordinal);
        }
    }
}
