/*
 * Keeps one flat list of map event bindings, filled by runtime registration and by a scan of
 * attributed methods, and turns a map's bindings into EV script text. Each binding becomes a block
 * named after its id: a load block for Enter, or a stand or check block inside its label point.
 * Each block calls the CL_MAP_EVENT command with that id. RunBinding looks the id up, runs the
 * handler and stacks any script the handler queued. Add and Remove bump MapScriptRevision so maps
 * built earlier regenerate, and CheckOpenedMap prunes blocks whose label point a map lacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using CradleLoader.Events;
using CradleLoader.Errors;
using CradleLoader.Loader;
using evt;
using HarmonyLib;
using m2d;

namespace CradleLoader.Map.Scripts
{
    /// <summary>
    /// Owns registrations for <see cref="MapScripts.On"/> and translates
    /// <see cref="CLMapEventAttribute"/> scanning into the same flat list of bindings.
    /// </summary>
    internal static class MapScriptRegistry
    {
        /// <summary>
        /// Prefix for every log line written from this class.
        /// </summary>
        private const string Tag = "[CradleLoader.Map]";
        /// <summary>
        /// Passed as both source arguments when Initialize registers the EV command.
        /// </summary>
        private const string Source = "CradleLoader.Map";

        /// <summary>
        /// EV command a bound event runs to reach its handler.
        /// </summary>
        internal const string CommandName = "CL_MAP_EVENT";

        /// <summary>
        /// Live bindings in registration order, which is also the order BuildScript emits them;
        /// RunBinding resolves ids only against this list, so a removed binding stops running even
        /// where its command text is still in a built map.
        /// </summary>
        private static readonly List<MapEventBinding> bindings = new List<MapEventBinding>();

        /// <summary>
        /// Ids start at 1 and only grow, so Remove never frees an id for reuse; the id is both the
        /// block label suffix and the command argument.
        /// </summary>
        private static int nextId = 1;
        /// <summary>
        /// Makes Initialize run its wiring once; later calls return at once.
        /// </summary>
        private static bool initialized;

        /// <summary>
        /// Wires the map-open check, registers the command that generated scripts call, then scans
        /// attributes, so the logged count covers attribute bindings only.
        /// </summary>
        internal static void Initialize()
        {
            if (initialized) return;
            initialized = true;
            // The callback is wrapped in CLAPI.Errors.Guard with a label naming this check.
            CLAPI.Game.Callbacks.MapActionInitialized += (_, e) =>
                CLAPI.Errors.Guard(() => CheckOpenedMap(e.Map), "CradleLoader.Map event label point check");
            EventCommandRegistry.Add(CommandName, RunBinding, Source, Source);
            ScanAll();
            Plugin.Logger.LogInfo($"{Tag} Registered {bindings.Count} map event(s) from attributes.");
        }

        /// <summary>
        /// Rejects a registration a map could never fire, so the mistake is reported where
        /// it was made.
        /// </summary>
        internal static string Validate(string mapKey, MapEventTrigger trigger, string lpKey)
        {
            // Checks run in order and the first failure is returned; for example Enter with lpKey
            // "door" fails the Enter rule, and Stand with a null lpKey fails the next one.
            if (string.IsNullOrWhiteSpace(mapKey)) return "the map key is empty.";
            // Catches integers cast to the enum that name no member, such as (MapEventTrigger)99.
            if (!Enum.IsDefined(typeof(MapEventTrigger), trigger)) return $"'{trigger}' is not a {nameof(MapEventTrigger)} value.";
            // An empty string counts as no point, matching Add and MapScripts.On, which store it
            // as null; a whitespace-only key counts as a point.
            bool hasPoint = !string.IsNullOrEmpty(lpKey);
            if (trigger == MapEventTrigger.Enter && hasPoint) return $"{nameof(MapEventTrigger.Enter)} events take no {nameof(lpKey)}.";
            if (trigger != MapEventTrigger.Enter && !hasPoint) return $"{trigger} events need a {nameof(lpKey)}.";

            // Null means valid; callers treat any other string as the rejection reason.
            return null;
        }

        /// <summary>
        /// Runs no validation itself, so callers must run Validate first. Empty lpKey and
        /// checkDescription are stored as null, and BuildScript relies on that when deciding
        /// whether to write %CHECK_DESC.
        /// </summary>
        internal static MapEventBinding Add(string mapKey, MapEventTrigger trigger, string lpKey,
            string checkDescription, string owner, Action<MapEventContext> handler)
        {
            MapEventBinding binding = new MapEventBinding(nextId++, mapKey, trigger,
                string.IsNullOrEmpty(lpKey) ? null : lpKey,
                string.IsNullOrEmpty(checkDescription) ? null : checkDescription, owner, handler);
            bindings.Add(binding);
            // Marks every map built so far as stale, so its next open rebuilds the event container
            // with the new binding included.
            MapScriptRevision.Bump();
            return binding;
        }

        internal static void Remove(MapEventBinding binding)
        {
            // Bumps only when something was actually removed, so removing an unknown or
            // already-removed binding leaves built maps alone.
            if (bindings.Remove(binding)) MapScriptRevision.Bump();
        }

        /// <summary>
        /// Returns a copy, so callers may enumerate it while bindings are added or removed.
        /// </summary>
        internal static IReadOnlyList<MapEventBinding> Snapshot()
            => bindings.ToArray();

        /// <summary>
        /// The script body a map appends after its own, or <c>null</c> when nothing is
        /// registered for it.
        /// </summary>
        internal static string BuildScript(Map2d map)
        {
            string mapKey = map.key;
            // Map keys are matched with ordinal, case-sensitive string equality.
            MapEventBinding[] onMap = bindings.Where(b => b.MapKey == mapKey).ToArray();
            // Returns null rather than empty text, so a map with no bindings gets nothing
            // appended.
            if (onMap.Length == 0) return null;

            StringBuilder sb = new StringBuilder();
            // A bare %DEFINE_ON_POINT closes any point block, so the appended text starts at map
            // level, where the Enter load blocks belong.
            sb.Append("%DEFINE_ON_POINT\n");
            foreach (MapEventBinding b in onMap)
            {
                // Invariant culture keeps the digits fixed; id 7 gives the label CL_MAP_EVENT_7
                // and the command "CL_MAP_EVENT 7". CheckOpenedMap rebuilds the same label to find
                // the event item.
                string label = "CL_MAP_EVENT_" + b.Id.ToString(CultureInfo.InvariantCulture);
                string command = "CL_MAP_EVENT " + b.Id.ToString(CultureInfo.InvariantCulture);

                if (b.Trigger == MapEventTrigger.Enter)
                {
                    sb.Append("/* ___ ").Append(label).Append(" ___ */\n");
                    sb.Append("load = {\n").Append(command).Append("\n}\n");
                    continue;
                }

                // Each point script sits in its own %DEFINE_ON_POINT block, closed again afterwards.
                sb.Append("%DEFINE_ON_POINT ").Append(b.LpKey).Append('\n');
                sb.Append("/* ___ ").Append(label).Append(" ___ */\n");
                bool isCheck = b.Trigger == MapEventTrigger.Check;
                // A Check binding with id 3 on point "chest" writes "%DEFINE_ON_POINT chest", its
                // label header, "check = {", "CL_MAP_EVENT 3", "}", then the closing bare
                // directive.
                sb.Append(isCheck ? "check" : "stand").Append(" = {\n").Append(command).Append("\n}\n");
                // The description is written only for Check bindings; one supplied for a Stand
                // binding is dropped here.
                if (isCheck && b.CheckDescription != null)
                    sb.Append("%CHECK_DESC ").Append(b.CheckDescription).Append('\n');
                sb.Append("%DEFINE_ON_POINT\n");
            }

            string script = sb.ToString();
            Plugin.Logger.LogDebug($"{Tag} Map events for '{mapKey}':\n{script}");
            return script;
        }

        /// <summary>
        /// Reports, when a map opens, each point binding whose label point the map does not
        /// define, and removes the event item built for it.
        /// </summary>
        internal static void CheckOpenedMap(Map2d map)
        {
            // Nothing is checked for a null or closed map.
            if (map == null || map.closed) return;

            string mapKey = map.key;
            // Enter bindings are excluded because they have no label point to look for.
            foreach (MapEventBinding b in bindings.Where(b => b.MapKey == mapKey && b.Trigger != MapEventTrigger.Enter).ToArray())
            {
                // A found point clears an earlier error, so LastError reflects the most recent
                // open of this map.
                if (map.getPoint(b.LpKey, true) != null) { b.LastError = null; continue; }

                // Adds a hint only when the key contains "..", which separates the layer name.
                string hint = b.LpKey != null && b.LpKey.Contains("..")
                    ? $" The layer name before '..' may only contain letters, digits and '_'." : "";
                b.LastError = $"label point '{b.LpKey}' is not found in map '{mapKey}'.{hint}";
                Plugin.Logger.LogWarning($"{Tag} {b.Owner}: {b.Trigger} event skipped. {b.LastError}");

                // The event item generated for the missing point is taken out of the container and
                // destructed, so the map keeps no item for a point it does not have.
                M2EventContainer container = map.getEventContainer();
                M2EventItem lost = container?.Get("CL_MAP_EVENT_" + b.Id.ToString(CultureInfo.InvariantCulture), true, true);
                if (lost != null) { container.remove(lost); lost.destruct(); }
            }
        }

        /// <summary>
        /// Collects attribute-registered map events from every module's plug-in.
        /// </summary>
        private static void ScanAll()
        {
            foreach (Assembly assembly in CLAPI.Modules.PluginAssemblies)
            {
                // Bindings are owned by the mod name, or by the assembly name when no mod name is
                // known.
                string modName = Loader.ModulesAPI.ModNameOf(assembly) ?? assembly.GetName().Name;
                foreach (Type type in CLAPI.Types.Of(assembly))
                {
                    MethodInfo[] methods;
                    // If reading a type's methods throws, only that type is skipped, with a
                    // warning.
                    try { methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly); }
                    catch (Exception e) { Plugin.Logger.LogWarning($"{Tag} Could not read methods of {type.FullName}: {e.Message}"); continue; }

                    // DeclaredOnly visits each method once, under its own type; every
                    // CLMapEventAttribute found on a method registers its own binding.
                    foreach (MethodInfo method in methods)
                        foreach (CLMapEventAttribute attribute in method.GetCustomAttributes<CLMapEventAttribute>(false))
                            RegisterAttributed(method, attribute, modName);
                }
            }
        }

        /// <summary>
        /// Applies its checks in order: public static, then signature, then Validate, then delegate
        /// creation. Each failure is reported against the owning mod and skips only that method;
        /// nothing is thrown.
        /// </summary>
        private static void RegisterAttributed(MethodInfo method, CLMapEventAttribute attribute, string owner)
        {
            string subject = $"[CLMapEvent] {method.DeclaringType?.FullName}.{method.Name}";
            if (!method.IsPublic || !method.IsStatic)
            {
                ErrorLog.ReportContent(owner, $"{Tag} {subject} is rejected: the method must be public static.");
                return;
            }
            ParameterInfo[] parameters = method.GetParameters();
            // An open generic method cannot be bound to a delegate, so it is rejected along with
            // any other shape.
            if (method.ReturnType != typeof(void) || method.ContainsGenericParameters ||
                parameters.Length != 1 || parameters[0].ParameterType != typeof(MapEventContext))
            {
                ErrorLog.ReportContent(owner, $"{Tag} {subject} is rejected: the signature must be 'public static void {method.Name}(MapEventContext e)'.");
                return;
            }

            string reason = Validate(attribute.MapKey, attribute.Trigger, attribute.LpKey);
            if (reason != null) { ErrorLog.ReportContent(owner, $"{Tag} {subject} is rejected: {reason}"); return; }

            Action<MapEventContext> handler;
            try { handler = (Action<MapEventContext>)Delegate.CreateDelegate(typeof(Action<MapEventContext>), method); }
            catch (Exception e) { CLAPI.Errors.Report(e, "binding map event method " + method.DeclaringType?.FullName + "." + method.Name + " from " + owner); return; }

            Add(attribute.MapKey, attribute.Trigger, attribute.LpKey, attribute.CheckDescription, owner, handler);
        }

        // ---- The EV command -------------------------------------------------

        private static EventCommandResult RunBinding(string[] args)
        {
            // NumberStyles.None accepts digits only, so "12" parses while "-3", " 12" or "+12" end
            // the command with Error.
            if (args.Length == 0 || !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out int id))
            {
                Plugin.Logger.LogError($"{Tag} {CommandName} needs a binding id, got [{string.Join(", ", args)}].");
                return EventCommandResult.Error;
            }

            // An unknown id ends quietly with Done, because a script built before a binding was
            // removed can still call its id.
            MapEventBinding binding = bindings.Find(b => b.Id == id);
            if (binding == null) return EventCommandResult.Done;

            // The context gets a null map when there is no M2DBase instance or no map is found for
            // the key.
            Map2d map = M2DBase.Instance?.getMapObject().Get(binding.MapKey);
            MapEventContext context = new MapEventContext(binding.MapKey, binding.Trigger, binding.LpKey, map);

            bool ok = true;
            // HitCount counts every run, including runs whose handler throws.
            binding.HitCount++;
            try { binding.Handler(context); binding.LastError = null; }
            catch (Exception e)
            {
                ok = false;
                binding.LastError = $"{e.GetType().Name}: {e.Message}";
                CLAPI.Errors.Report(e, $"CradleLoader.Map event of {binding.Owner} on '{binding.MapKey}'");
            }

            // Finish is called even after a failure, but the script it returns is then discarded.
            string script = context.Finish();
            if (!ok || script.Length == 0) return EventCommandResult.Done;

            try
            {
                // The queued script is parsed into its own reader, named after the binding id, and
                // stacked on EV. A parse error is recorded as LastError and reported.
                EvReader reader = new EvReader("%CL_MAP_EVENT_" + id.ToString(CultureInfo.InvariantCulture), 0, null);
                reader.parseText(script);
                EV.stackReader(reader);
            }
            catch (Exception e)
            {
                binding.LastError = $"{e.GetType().Name}: {e.Message}";
                CLAPI.Errors.Report(e, $"CradleLoader.Map event script of {binding.Owner} on '{binding.MapKey}'");
            }

            // Once the id resolves, the result is always Done; handler and script failures surface
            // only through LastError and the error report.
            return EventCommandResult.Done;
        }
    }
}
