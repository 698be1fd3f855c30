/*
 * Stand-in for UnityEngine.Resources. The game's built-in assets are not here, so Load finds
 * nothing; FindObjectsOfTypeAll lists the live (not destroyed, not collected) objects of a type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Object
    {
        private static readonly List<WeakReference<Object>> live = new List<WeakReference<Object>>();
        private static int pruneAt = 1024;

        public Object()
        {
            lock (live)
            {
                // Collected entries are dropped now and then so the list does not grow forever.
                if (live.Count >= pruneAt) { live.RemoveAll(r => !r.TryGetTarget(out _)); pruneAt = Math.Max(1024, live.Count * 2); }
                live.Add(new WeakReference<Object>(this));
            }
        }

        internal static List<Object> Live()
        {
            lock (live)
            {
                live.RemoveAll(r => !r.TryGetTarget(out var o) || o.destroyed);
                return live.Select(r => r.TryGetTarget(out var o) ? o : null).Where(o => o is not null).ToList();
            }
        }
    }

    public static class Resources
    {
        public static Object Load(string path) { return null; }
        public static Object Load(string path, Type systemTypeInstance) { return null; }
        public static T Load<T>(string path) where T : Object { return null; }

        public static Object[] FindObjectsOfTypeAll(Type type) { return Object.Live().Where(type.IsInstanceOfType).ToArray(); }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.Live().OfType<T>().ToArray(); }
    }
}
