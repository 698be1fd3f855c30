/* Stand-in for the game's enemies (nel): an enemy casts magic (M2MagicCaster) from its centre with its own mana. */
using UnityEngine;

namespace nel
{
    public partial class NelEnemy : M2MagicCaster
    {
        public bool disappearing => destructed;
        public Vector2 getCenter() => new Vector2(x, y);
        public float getCastableMp() => mp;
        public bool canHoldMagic(MagicItem Mg) => is_alive;
    }
}
