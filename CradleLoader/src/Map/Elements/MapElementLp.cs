/*
 * Turns a map label point into the host for one mod-defined MapElement. The constructor creates
 * and attaches the element. initAction marks it entered, fills its parameters from the label's
 * metadata, and hooks it into the map's runners and check events. run tracks the player and
 * advances the element, and closeAction undoes all of that. A static table of live instances keyed
 * by a per-instance id lets the CL_MAP_ELEMENT_CHECK event command find the right element again.
 * Every call into element code goes through CallVoid, CallBool or CallText, so an exception thrown
 * by a mod is reported and never escapes into the game's map code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Core.Logging.Interpolation;
using CradleLoader.Errors;
using evt;
using m2d;
using UnityEngine;
using XX;

namespace CradleLoader.Map.Elements
{
    /// <summary>
    /// The label point a map element lives in. It carries the element between being
    /// placed and being destroyed.
    /// </summary>
    internal sealed class MapElementLp : M2LabelPointEffect, IRunAndDestroy
    {
        /// <summary>
        /// Holds only entered instances: initAction adds them and closeAction removes them, so Find
        /// and Live never return a closed label point.
        /// </summary>
        private static readonly Dictionary<int, MapElementLp> live =
            new Dictionary<int, MapElementLp>();

        /// <summary>
        /// Shared by every map, and ids are never reused, so an id whose label point has closed
        /// finds nothing rather than some other element.
        /// </summary>
        private static int nextId = 1;

        private readonly MapElementRegistry.Registration registration;
        private readonly int id;
        private readonly MapElement element;

        /// <summary>
        /// Guards initAction against running twice and gates every forwarded callback; it is true
        /// only between initAction on a normal map and closeAction.
        /// </summary>
        private bool entered;
        /// <summary>
        /// Records whether addRunnerObject was called, so closeAction removes the runner exactly
        /// once and initAction never adds it twice.
        /// </summary>
        private bool runnerAdded;
        /// <summary>
        /// The inside/outside state run saw last; OnPlayerEnter and OnPlayerExit fire only when it
        /// changes.
        /// </summary>
        private bool playerInside;
        /// <summary>
        /// The event item built by SetupCheck, kept so closeAction can destruct it.
        /// </summary>
        private M2EventItem checkEvent;

        internal MapElementLp(string key, M2MapLayer lay, MapElementRegistry.Registration registration) : base(key, 0, lay)
        {
            this.registration = registration;
            this.set_effect_on_initaction = false;
            // The id is taken before the element is created, so a failed construction still
            // consumes one.
            this.id = nextId++;

            MapElement element;
            try
            {
                element = (MapElement)Activator.CreateInstance(registration.Type);
                // Attach runs inside the same try, so a throwing Attach also leaves the element
                // field null and the label point inert.
                element.Attach(this);
            }
            catch (Exception exception)
            {
                CLAPI.Errors.Report(exception, "create map element " + registration.Type.FullName + " for '" + key + "'");
                // Returning here skips the assignment below; every later member checks for a null
                // element and then does nothing.
                return;
            }

            // Only a created element is kept; a failed construction leaves the field null.
            this.element = element;
        }

        /// <summary>The registered prefix that created this element.</summary>
        internal string Prefix => this.registration.Prefix;

        /// <summary>
        /// The element instance, or null when its constructor threw.
        /// </summary>
        internal MapElement Element => this.element;

        /// <summary>Every element that is currently live, on this map and any other.</summary>
        internal static IEnumerable<MapElementLp> Live => live.Values;

        internal static MapElementLp Find(int id)
        {
            // Null for ids never issued or already removed by closeAction.
            return live.TryGetValue(id, out MapElementLp found) ? found : null;
        }

        internal bool IsPlayerInside()
        {
            M2MoverPr player = this.Mp.Pr;
            if (player == null)
                return false;

            // The player's rectangle is stored in tiles; the label point in pixels.
            float clen = this.CLEN;
            // The comparisons are strict, so a player rectangle that only touches an edge counts
            // as outside. The y test treats bottom as the larger value, so the player is inside
            // when its bottom is past the label's top and its top is before the label's bottom.
            return player.mright * clen > this.x
                && player.mleft * clen < this.right
                && player.mbottom * clen > this.y
                && player.mtop * clen < this.bottom;
        }

        internal string[] ParamValues(string name)
        {
            // A missing Meta and a missing key both give an empty array, so callers only need to
            // check Length.
            return this.Meta == null ? Array.Empty<string>() : (this.Meta.Get(name) ?? Array.Empty<string>());
        }

        internal void RunScript(string script)
        {
            // The reader name is built from the label key, so scripts from different elements get
            // different names.
            EvReader reader = new EvReader("%CL_MAP_ELEMENT__" + this.key, 0, null, null);
            reader.parseText(script);
            EV.stackReader(reader, 0);
        }

        internal bool InvokeCheck()
        {
            MapElement element = this.element;
            // A false result makes HandleCheck return EventCommandResult.Error.
            if (element == null || !this.entered)
                return false;

            // True is returned even when OnCheck throws, since CallVoid reports and swallows the
            // exception.
            this.CallVoid("OnCheck", () => element.InvokeCheck());
            return true;
        }

        public override void initAction(bool normal_map)
        {
            base.initAction(normal_map);

            MapElement element = this.element;
            // Only normal maps bring the element to life. The entered flag makes a repeated
            // initAction a no-op until closeAction resets it.
            if (!normal_map || element == null || this.entered)
                return;

            this.entered = true;
            // Resetting to outside means the first run after entry fires OnPlayerEnter if the
            // player is already standing inside.
            this.playerInside = false;
            live[this.id] = this;

            // Parameters are filled before OnEnter, so the element sees its METADATA values there
            // instead of its property defaults.
            this.FillParams();
            this.CallVoid("OnEnter", () => element.InvokeEnter());

            // A throwing Checkable counts as false, so no check event is made for that element.
            if (this.CallBool("Checkable", () => element.InvokeCheckable()))
                this.SetupCheck(element);

            if (!this.runnerAdded)
            {
                this.Mp.addRunnerObject(this, false);
                this.runnerAdded = true;
            }

            this.setEffect();
        }

        public override void closeAction(bool when_map_close)
        {
            MapElement element = this.element;

            // OnLeave fires only for an element that was entered, so a label point that never
            // became active gets no leave call.
            if (this.entered)
            {
                this.entered = false;
                if (element != null)
                    this.CallVoid("OnLeave", () => element.InvokeLeave());
            }

            // Runs even when the label point was never entered; Dictionary.Remove on a missing key
            // does nothing.
            live.Remove(this.id);

            if (this.runnerAdded)
            {
                this.Mp.remRunnerObject(this);
                this.runnerAdded = false;
            }

            // The field is cleared after destruct, so a later initAction builds a fresh event
            // item.
            if (this.checkEvent != null)
            {
                this.checkEvent.destruct();
                this.checkEvent = null;
            }

            // The base close runs last, after the element and its hooks have been released.
            base.closeAction(when_map_close);
        }

        public override void activate()
        {
            base.activate();
            MapElement element = this.element;
            // Activation is forwarded only while entered; before initAction or after closeAction
            // the element gets nothing.
            if (element != null && this.entered)
                this.CallVoid("OnActivate", () => element.InvokeActivate());
        }

        public override void deactivate()
        {
            base.deactivate();
            MapElement element = this.element;
            if (element != null && this.entered)
                this.CallVoid("OnDeactivate", () => element.InvokeDeactivate());
        }

        public bool run(float fcnt)
        {
            // This guard covers the element being absent or its constructor having thrown.
            MapElement element = this.element;
            if (!this.entered || element == null)
                return false;

            bool inside = this.IsPlayerInside();
            // Example: if the player was outside on the previous run and is inside now,
            // OnPlayerEnter fires once, and staying inside on later runs fires nothing.
            if (inside != this.playerInside)
            {
                this.playerInside = inside;
                if (inside)
                    this.CallVoid("OnPlayerEnter", () => element.InvokePlayerEnter());
                else
                    this.CallVoid("OnPlayerExit", () => element.InvokePlayerExit());
            }

            // Animation and update are wrapped separately, so a throwing Advance still lets
            // OnUpdate run; the animation always advances first.
            this.CallVoid("animation", () => element.Look.Advance(fcnt));
            this.CallVoid("OnUpdate", () => element.InvokeUpdate(fcnt));
            return this.entered;
        }

        public void destruct()
        {
            // Everything is released in closeAction.
        }

        public override bool fnDrawOnEffect(EffectItem Ef, M2DrawBinder Ed)
        {
            MapElement element = this.element;
            // With no element, or outside the camera test, nothing is drawn, but true is still
            // returned, as it is on every path.
            if (element == null || !Ed.isinCamera(this.mapfocx, this.mapfocy, 4f, 6f))
                return true;

            // The effect item is moved to this label's map focus before each draw, so the element
            // draws at this point.
            Ef.x = this.mapfocx;
            Ef.y = this.mapfocy;
            this.CallVoid("draw", () => element.Look.Draw(Ef, this.Mp));

            return true;
        }

        private void FillParams()
        {
            MapElement element = this.element;
            if (element == null)
                return;

            foreach (MapElementRegistry.ParamInfo param in this.registration.Params)
            {
                // Only the first value of a key is used. A key absent from METADATA leaves the
                // property at its default.
                string[] values = this.ParamValues(param.Key);
                if (values.Length == 0)
                    continue;

                if (!TryConvert(param.Property.PropertyType, values[0], out object value))
                {
                    Plugin.Logger.LogWarning($"[CradleLoader.Map.Elements] '{key}' ({this.registration.Type.Name}): parameter '{param.Key}' = '{values[0]}' cannot be converted to {param.Property.PropertyType.Name}; the default is kept.");
                    continue;
                }

                try
                {
                    // A setter that throws is reported, and the loop goes on with the next
                    // parameter.
                    param.Property.SetValue(element, value, null);
                }
                catch (Exception exception)
                {
                    this.Report(exception, "set parameter " + param.Key);
                }
            }
        }

        private void SetupCheck(MapElement element)
        {
            M2EventContainer events = this.Mp.getEventContainer();

            // An event item already held under this label's unique key is reused; a new one is
            // created only when none exists.
            M2EventItem checkItem = events.Get(this.unique_key, true, true);
            if (checkItem == null)
                checkItem = events.CreateAndAssignT<M2EventItem>(this.unique_key, false);

            checkItem.setToArea(this);
            // The CHECK script carries this instance's id, which HandleCheck later turns back into
            // this label point through Find.
            checkItem.assign("CHECK", "CL_MAP_ELEMENT_CHECK " + id, true);

            // Null when CheckDescription throws.
            checkItem.check_desc_name = this.CallText("CheckDescription", () => element.InvokeCheckDescription());

            this.checkEvent = checkItem;
        }

        /// <summary>
        /// Converts a METADATA value (always a string) to the declared parameter type.
        /// Numbers use the invariant culture; booleans accept true/false and 1/0; enums
        /// accept their names case-insensitively.
        /// </summary>
        private static bool TryConvert(Type type, string raw, out object value)
        {
            value = null;

            if (type == typeof(string))
            {
                value = raw;
                return true;
            }
            if (type == typeof(int))
            {
                // On failure the out value is 0 and is still stored in value, but the false result
                // makes FillParams discard it.
                bool ok = int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number);
                value = number;
                return ok;
            }
            if (type == typeof(float))
            {
                // Example: "1.5" gives 1.5f, while "1,5" fails under the invariant culture, so the
                // parameter keeps its default.
                bool ok = float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float number);
                value = number;
                return ok;
            }
            if (type == typeof(bool))
            {
                // "TRUE" and "1" give true, while "yes" or an empty string fall through to false.
                if (raw == "1" || raw.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    value = true;
                    return true;
                }
                if (raw == "0" || raw.Equals("false", StringComparison.OrdinalIgnoreCase))
                {
                    value = false;
                    return true;
                }
                return false;
            }
            if (type.IsEnum)
            {
                try
                {
                    // Enum.Parse also accepts a numeric string such as "2" and comma-joined names.
                    value = Enum.Parse(type, raw, ignoreCase: true);
                    return true;
                }
                catch (Exception exception) when (exception is ArgumentException || exception is OverflowException)
                {
                    return false;
                }
            }

            // Any other type fails; ScanParams only admits the types handled above.
            return false;
        }

        private void Report(Exception exception, string where)
        {
            // When Lay is null, concatenation leaves the layer name empty in the message.
            CLAPI.Errors.Report(exception, "map element " + this.registration.Type.FullName + " " + where + " ('" + key + "' on " + this.Lay?.name + ")");
        }

        private void CallVoid(string where, Action fn)
        {
            try
            {
                fn();
            }
            catch (Exception exception)
            {
                // Exceptions from element code are reported with the callback name, label and
                // layer, then dropped, so one failing mod callback does not stop the caller.
                this.Report(exception, where);
            }
        }

        private bool CallBool(string where, Func<bool> fn)
        {
            try
            {
                return fn();
            }
            catch (Exception exception)
            {
                this.Report(exception, where);
                // A throwing callback counts as false.
                return false;
            }
        }

        private string CallText(string where, Func<string> fn)
        {
            try
            {
                return fn();
            }
            catch (Exception exception)
            {
                this.Report(exception, where);
                // A throwing callback gives null.
                return null;
            }
        }
    }
}
