/* Stand-in for the game's m2d movers, the parts the AI's bodies rest on: a mover made with `new` (a city caster,
 * a scripted heroine, a loader NPC body) stands on a game object of its own with a renderer that draws it, as one
 * made by AddComponent stands on the object it is added to, and
 * once a frame every mover of the current map moves by its velocity, scaled by its time scale. */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace m2d
{
    public partial class M2Mover
    {
        /// <summary>AddComponent moves the mover onto the game object it is added to.</summary>
        public M2Mover()
        {
            GameObject Gob = new GameObject(GetType().Name);
            Attach(Gob);
            Gob.components.Add(this);
            Gob.AddComponent<MeshRenderer>();
        }
    }

    internal static class M2Physics
    {
        // Called by the map's frame before its events and exits, so a mover leaves a map from where it moved to.
        internal static void Step()
        {
            Map2d Mp = M2DBase.Instance?.curMap;
            if (Mp == null || Mp.closed) return;
            foreach (M2Mover Mv in Mp.getVectorMover())
                if (!Mv.destructed) { Mv.x += Mv.vx * Mv.TS; Mv.y += Mv.vy * Mv.TS; }
        }
    }
}
