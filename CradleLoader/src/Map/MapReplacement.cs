/*
 * One map replacement rule: a mod's document that the game reads instead of its own map under the
 * same key. Add registers it for the calling mod through MapReplaceRegistry, and Dispose retires
 * it, so the game's own map (or a lower-priority rule) is read again from the next world load. The
 * registry keeps the compiled body cached per world and the last compile error here. A document
 * with a <script> also replaces the map's EV script.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using CradleLoader.Map.Authoring;
using CradleLoader.Map.Internal;
using m2d;

namespace CradleLoader.Map
{
    /// <summary>A registered replacement of a game map by a .cmap document.</summary>
    public sealed class MapReplacement : IDisposable
    {
        internal MapReplacement(string key, string owner, Assembly ownerAssembly, int priority, CmapDocument document)
        {
            Key = key;
            Owner = owner;
            OwnerAssembly = ownerAssembly;
            Priority = priority;
            Document = document;
            ReplacesScript = document.Script != null;
        }

        /// <summary>
        /// Replaces the map <paramref name="key"/> with <paramref name="document"/> for the calling
        /// mod. The highest priority wins; a tie goes to the later rule. Throws when the document
        /// is invalid.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static MapReplacement Add(string key, CmapDocument document, int priority = 0)
            => MapReplaceRegistry.Add(key, document, priority, Assembly.GetCallingAssembly());

        public string Key { get; }

        /// <summary>The registering mod's name.</summary>
        public string Owner { get; }

        internal Assembly OwnerAssembly { get; }

        public int Priority { get; }

        /// <summary>The validated copy the rule compiles from.</summary>
        internal CmapDocument Document { get; }

        /// <summary>Whether the game reads the document's script instead of the map's own.</summary>
        public bool ReplacesScript { get; }

        public bool IsDisposed { get; private set; }

        /// <summary>The last compile error, or null after a good compile.</summary>
        public string LastError { get; internal set; }

        internal byte[] CachedBody { get; set; }

        /// <summary>The world <see cref="CachedBody"/> was built for.</summary>
        internal M2DBase CachedFor { get; set; }

        internal void MarkDisposed() => IsDisposed = true;

        /// <summary>Retires the rule; later calls do nothing.</summary>
        public void Dispose() => MapReplaceRegistry.Dispose(this);
    }
}
