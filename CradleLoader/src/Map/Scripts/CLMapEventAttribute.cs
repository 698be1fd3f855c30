/*
 * Marks a public static void method taking a MapEventContext as a map event handler.
 * MapScriptRegistry scans these at start-up; a method may carry several, one binding each.
 */
using System;

namespace CradleLoader.Map.Scripts
{
    /// <summary>
    /// Runs the method when <see cref="Trigger"/> fires on <see cref="LpKey"/> of the map
    /// <see cref="MapKey"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = true)]
    public sealed class CLMapEventAttribute : Attribute
    {
        /// <param name="mapKey">The map's key.</param>
        /// <param name="trigger">When the method runs.</param>
        /// <param name="lpKey">The label point; none for <see cref="MapEventTrigger.Enter"/>.</param>
        public CLMapEventAttribute(string mapKey, MapEventTrigger trigger, string lpKey = null)
        {
            MapKey = mapKey;
            Trigger = trigger;
            LpKey = lpKey;
        }

        public string MapKey { get; }

        public MapEventTrigger Trigger { get; }

        public string LpKey { get; }

        /// <summary>The text the game shows for a Check; the game's default when unset.</summary>
        public string CheckDescription { get; set; }
    }
}
