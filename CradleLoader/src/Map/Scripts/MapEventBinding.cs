/*
 * One registered map event: where and when it runs, who registered it, and what its runs did.
 * MapScriptRegistry creates it and updates HitCount and LastError.
 */
using System;

namespace CradleLoader.Map.Scripts
{
    /// <summary>A handler bound to a map event, from an attribute or <see cref="MapScripts.On"/>.</summary>
    public sealed class MapEventBinding
    {
        internal MapEventBinding(int id, string mapKey, MapEventTrigger trigger, string lpKey,
            string checkDescription, string owner, Action<MapEventContext> handler)
        {
            Id = id;
            MapKey = mapKey;
            Trigger = trigger;
            LpKey = lpKey;
            CheckDescription = checkDescription;
            Owner = owner;
            Handler = handler;
        }

        /// <summary>The number the generated script calls the binding by.</summary>
        public int Id { get; }

        public string MapKey { get; }

        public MapEventTrigger Trigger { get; }

        /// <summary>The label point, or null for Enter.</summary>
        public string LpKey { get; }

        public string CheckDescription { get; }

        /// <summary>The registering mod's name.</summary>
        public string Owner { get; }

        internal Action<MapEventContext> Handler { get; }

        /// <summary>What went wrong last, or null after a clean run or a found label point.</summary>
        public string LastError { get; internal set; }

        /// <summary>How often the handler ran.</summary>
        public int HitCount { get; internal set; }
    }
}
