/*
 * What a map event handler receives: the map, trigger and label point it runs for, and a buffer
 * for EV script lines. Finish hands the queued lines to MapScriptRegistry, which stacks them as
 * their own reader once the handler has returned.
 */
using System.Text;
using m2d;

namespace CradleLoader.Map.Scripts
{
    /// <summary>The run of one map event.</summary>
    public sealed class MapEventContext
    {
        private readonly StringBuilder script = new StringBuilder();

        internal MapEventContext(string mapKey, MapEventTrigger trigger, string lpKey, Map2d map)
        {
            MapKey = mapKey;
            Trigger = trigger;
            LpKey = lpKey;
            Map = map;
        }

        public string MapKey { get; }

        public MapEventTrigger Trigger { get; }

        /// <summary>The label point, or null for Enter.</summary>
        public string LpKey { get; }

        /// <summary>The map the event runs on, or null when the world has none under the key.</summary>
        public Map2d Map { get; }

        /// <summary>Queues EV script lines to run after the handler returns.</summary>
        public void Queue(string lines)
        {
            if (string.IsNullOrEmpty(lines)) return;
            script.Append(lines);
            // Each queued piece ends its own line, so pieces never run together.
            if (lines[lines.Length - 1] != '\n') script.Append('\n');
        }

        /// <summary>The queued script; empty when nothing was queued.</summary>
        internal string Finish() => script.ToString();
    }
}
