/* Stand-in for the game's enemies (nel): each step an enemy lets its native AI (NAI) think, as the game's own
 * enemies do from their runPre; an enemy casts magic (M2MagicCaster) from its centre with its own mana. */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace nel
{
    public partial class NelEnemy : M2MagicCaster
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void runPre()
        {
            base.runPre();
            getAI().consider(1f, TS);
        }

        public bool disappearing => destructed;
        public Vector2 getCenter() => new Vector2(x, y);
        public float getCastableMp() => mp;
        public bool canHoldMagic(MagicItem Mg) => is_alive;
    }
}
