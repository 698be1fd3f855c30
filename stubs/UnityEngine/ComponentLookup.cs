/*
 * Stand-in for Unity's Component.GetComponentInParent(includeInactive): the first component of a
 * type on this object or its ancestors, skipping inactive objects unless asked not to.
 */
namespace UnityEngine
{
    public partial class Component
    {
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var node = transform; node != null; node = node.parent)
            {
                if (!includeInactive && !node.gameObject.activeInHierarchy) continue;
                var component = node.gameObject.GetComponent<T>();
                if (component != null) return component;
            }
            return default;
        }
    }
}
