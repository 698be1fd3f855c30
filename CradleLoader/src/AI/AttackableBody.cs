/*
 * Backs the body with a combat character. Health and mana are read by truncating the character's
 * values to int, and healing and damage are passed through with no source argument. A dead
 * character, or a NelEnemy outside its normal state, counts as being in a passive reaction.
 */
using m2d;
using nel;

namespace CradleLoader.AI
{
    /// <summary>
    /// A body over an <see cref="M2Attackable"/>.
    /// </summary>
    internal sealed class AttackableBody : MoverBody
    {
        private readonly M2Attackable character;
        internal AttackableBody(M2Attackable character, Map2d map) : base(character, map)
        {
            this.character = character;
        }

        public override M2Attackable Attackable => character;
        internal bool IsEnemy => character is NelEnemy;
        public override bool IsAlive => character.is_alive;
        /// <summary>
        /// The cast truncates, so a fractional hp such as 9.8 reads as 9.
        /// </summary>
        public override int Hp => (int)character.hp;
        public override int MaxHp => (int)character.maxhp;
        public override int Mana => (int)character.mp;
        public override int MaxMana => (int)character.maxmp;

        public override void CureHp(int amount)
        {
            character.cureHp(amount);
        }

        public override void CureMp(int amount)
        {
            character.cureMp(amount);
        }

        public override int ApplyHpDamage(int amount, bool force)
        {
            return character.applyHpDamage(amount, force, null);
        }

        public override int ApplyMpDamage(int amount, bool force)
        {
            return character.applyMpDamage(amount, force, null);
        }

        /// <summary>
        /// A dead character counts as reacting whatever its type. A living character that is not a
        /// NelEnemy never does.
        /// </summary>
        public override bool IsInPassiveReaction
        {
            get
            {
                if (!character.is_alive)
                {
                    return true;
                }
                var enemy = character as NelEnemy;
                return enemy != null && !enemy.isNormalState();
            }
        }
    }
}
