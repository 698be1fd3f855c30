/*
 * Lets a non-player body act as a magic caster. It aims at the target held by its AI actor
 * registry entry, or straight ahead on its facing when there is none. The other caster queries are
 * answered with fixed values or the body's own stats.
 */
using m2d;
using nel;
using UnityEngine;
using XX;

namespace CradleLoader.AI
{
    internal abstract class CLCasterBody : M2AttackableP, M2MagicCaster
    {
        public bool disappearing { get { return base.destructed || !is_alive; } }

        public Vector2 getCenter() => new Vector2(x, y);

        /// <summary>
        /// With a target it returns -1 and the target's position. Without one it returns the aim as
        /// an int, and the point is 4 times CAim._XD(aim, 1) along x from the body.
        /// </summary>
        public int getAimPosition(MagicItem Mg, out Vector2 Pos, out IM2RayHitAble AimTarget)
        {
            var target = AIActorRegistry.Find(this)?.Target;
            if (target != null)
            {
                AimTarget = target;
                Pos = target.getTargetPos();
                return -1;
            }
            AimTarget = null;
            Pos = new Vector2(x + 4f * CAim._XD(aim, 1), y);
            return (int)aim;
        }

        public void initChantMagicAwaken(MagicItem Mg) { }
        public float getPoseAngleRForCaster() => 0f;
        public float getHpDamagePublishRatio(MagicItem Mg) => 1f;
        public float getCastingTimeScale(MagicItem Mg) => baseTS;
        public float getCastableMp() => mp;
        public bool canHoldMagic(MagicItem Mg) => Mg.isPreparingCircle;
        public bool isManipulatingMagic(MagicItem Mg) => false;
        /// <summary>
        /// Publishing is refused only for a normal attack that hit nothing while this body is not
        /// alive.
        /// </summary>
        public bool initPublishAtk(MagicItem Mg, NelAttackInfo Atk, HITTYPE hittype, M2Ray.M2RayHittedItem HitMv)
            => HitMv != null || Mg == null || !Mg.is_normal_attack || is_alive;
        public void initPublishKill(M2MagicCaster Target) { }
        public AIM getAimForCaster() => aim;
        public void setAimForCaster(AIM a) => setAim(a, true);
        public bool isShieldOpening() => false;
    }
}
