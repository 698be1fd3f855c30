/*
 * Builds a normal-attribute attack from the attacker with a fixed knockback length and the given
 * impulse, then applies it to the target.
 */
using m2d;
using UnityEngine;

namespace CradleLoader.AI
{
    /// <summary>Applies a direct attack from one actor to another.</summary>
    internal static class AiHit
    {
        private const float KnockbackLen = 0.3f;

        /// <summary>
        /// Builds an attack with the given damage and knockback impulse and applies it to the target;
        /// returns the resulting damage.
        /// </summary>
        internal static int Apply(M2Attackable attacker, M2Attackable target, int damage, float burstVx, float burstVy)
        {
            nel.NelAttackInfo atk = new nel.NelAttackInfo
            {
                AttackFrom = attacker,
                hpdmg0 = damage,
                attr = XX.MGATTR.NORMAL,
                ndmg = NDMG.DEFAULT,
                burst_vx = burstVx,
                burst_vy = burstVy,
                knockback_len = KnockbackLen,
                knockback_ratio_p = 1f
            };
            // Places the hit at the target's own coordinates.
            atk.HitXy(target.x, target.y, false);
            // NelM2Attacker targets take the attack through applyDamage with an UNKNOWN hit type;
            // any other target gets applyHpDamage with the raw damage value.
            if (target is nel.NelM2Attacker living)
            {
                HITTYPE hittype = HITTYPE.UNKNOWN;
                return living.applyDamage(atk, ref hittype, false);
            }
            return target.applyHpDamage(damage, false, atk);
        }
    }
}
