/*
 * Stand-in for UnityEngine.Transform: the parent/child tree of game objects. Position, rotation
 * and scale are kept as plain values; nothing is rendered.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        private readonly List<Transform> children = new List<Transform>();
        private Transform parent_;

        internal IReadOnlyList<Transform> Children => children;
        public Transform parent { get => parent_; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) { return children[index]; }
        public void SetParent(Transform parent) { SetParent(parent, true); }
        /// <summary>
        /// The worldPositionStays argument is ignored here and the local position, rotation and
        /// scale are kept, so the world placement moves with the new parent; Unity, when it is
        /// true, as the parent setter uses, recomputes the local values so the world placement
        /// stays.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            parent_?.children.Remove(this);
            parent_ = parent;
            parent_?.children.Add(this);
        }
        public IEnumerator GetEnumerator() { return children.ToList().GetEnumerator(); }

        internal T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }
        private static void Collect<T>(Transform node, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            found.AddRange(node.gameObject.GetComponents<T>());
            foreach (var child in node.children) Collect(child, found, includeInactive);
        }
        internal new T GetComponentInParent<T>()
        {
            for (var node = this; node != null; node = node.parent_)
            {
                var component = node.gameObject.GetComponent<T>();
                if (component != null) return component;
            }
            return default;
        }
    }
}
