/*
 * Shows or hides a character by toggling every Renderer under its game object, inactive children
 * included.
 */
using m2d;
using UnityEngine;

namespace CradleLoader.AI
{
    internal static class NpcBodyVisibility
    {
        internal static void Set(M2Mover mover, bool visible)
        {
            foreach (var renderer in mover.gameObject.GetComponentsInChildren<Renderer>(true))
                renderer.enabled = visible;
        }
    }
}
