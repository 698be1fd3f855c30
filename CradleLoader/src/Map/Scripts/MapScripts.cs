/*
 * Public entry point for runtime registration. It names the owner after the calling assembly,
 * validates the request and adds a binding through MapScriptRegistry. It returns a handle whose
 * disposal removes exactly that binding.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CradleLoader.Errors;
using CradleLoader.Loader;

namespace CradleLoader.Map.Scripts
{
    /// <summary>
    /// Registers code for specific points of a map's own event mechanism.
    /// </summary>
    public static class MapScripts
    {
        /// <summary>
        /// Registers <paramref name="handler"/> to run when <paramref name="trigger"/> fires
        /// on the label point <paramref name="lpKey"/> of the map with key <paramref name="mapKey"/>.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IDisposable On(string mapKey, MapEventTrigger trigger, string lpKey, Action<MapEventContext> handler)
            => On(mapKey, trigger, lpKey, handler, System.Reflection.Assembly.GetCallingAssembly());

        /// <summary>
        /// Unlike the attribute path, which reports and skips, problems here are thrown to the
        /// caller. An empty lpKey is normalised to null before Validate, so "" counts as no point.
        /// </summary>
        internal static IDisposable On(string mapKey, MapEventTrigger trigger, string lpKey,
            Action<MapEventContext> handler, System.Reflection.Assembly caller)
        {
            string owner = ModulesAPI.ModNameOf(caller) ?? caller.GetName().Name;
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            string point = string.IsNullOrEmpty(lpKey) ? null : lpKey;
            string problem = MapScriptRegistry.Validate(mapKey, trigger, point);
            if (problem != null) throw new ArgumentException(problem);

            // Check registrations made here never carry a description, so the default text
            // applies.
            MapEventBinding binding = MapScriptRegistry.Add(mapKey, trigger, point, null, owner, handler);
            return new Subscription(binding);
        }

        /// <summary>
        /// A read-only snapshot of every registration.
        /// </summary>
        public static IReadOnlyList<MapEventBinding> Bindings => MapScriptRegistry.Snapshot();

        /// <summary>Returned by <see cref="On"/>; disposing removes that one registration.</summary>
        private sealed class Subscription : IDisposable
        {
            private readonly MapEventBinding binding;
            /// <summary>
            /// Makes Dispose idempotent: only the first call reaches Remove.
            /// </summary>
            private bool disposed;

            internal Subscription(MapEventBinding binding) { this.binding = binding; }

            public void Dispose()
            {
                if (disposed) return;
                disposed = true;
                MapScriptRegistry.Remove(binding);
            }
        }
    }
}
