/*
 * Implements the shared IAiBody surface over any M2Mover. Position, velocity, facing and pose
 * calls are forwarded straight to the mover, while health, mana, damage and the combat reference
 * are left to subclasses. Validity combines the mover's destructed flag with the map being open.
 * The event check consults evt.EV as well as the mover's own move script.
 */
using m2d;
using UnityEngine;

namespace CradleLoader.AI
{
    /// <summary>
    /// A body over any M2Mover.
    /// </summary>
    internal abstract class MoverBody : IAiBody
    {
        protected MoverBody(M2Mover mover, Map2d map)
        {
            // A null mover throws. A null map is allowed, and then only the mover's destructed
            // flag decides IsValid.
            Mover = mover ?? throw new System.ArgumentNullException(nameof(mover));
            Map = map;
        }

        public M2Mover Mover { get; }
        public Map2d Map { get; }
        public abstract M2Attackable Attackable { get; }
        public string Key => Mover.key;
        public bool IsValid
        {
            get
            {
                return Mover != null && !Mover.destructed && (Map == null || !Map.closed);
            }
        }
        public float X => Mover.x;
        public float Y => Mover.y;
        public float VelocityX => Mover.vx;
        public float VelocityY => Mover.vy;
        public float Width
        {
            // sizex and sizey are half extents, so doubling gives the full size. For example, half
            // 12 with divide_clen_size set and CLENM 24 gives 12/24*2 = 1.
            get { return HalfToCells(Mover.sizex) * 2f; }
        }
        public float Height
        {
            get { return HalfToCells(Mover.sizey) * 2f; }
        }

        private float HalfToCells(float half)
        {
            return Mover.divide_clen_size ? half / Mover.CLENM : half;
        }
        public bool IsRight => Mover.is_right;
        public float StepTS => Mover.TS;
        public abstract bool IsAlive { get; }
        public abstract int Hp { get; }
        public abstract int MaxHp { get; }
        public abstract int Mana { get; }
        public abstract int MaxMana { get; }
        public virtual bool IsInPassiveReaction
        {
            get { return false; }
        }
        public virtual bool IsInEvent
        {
            get { return evt.EV.isActive(false) || Mover.isMoveScriptActive(false); }
        }

        public void SetPosition(float x, float y)
        {
            Mover.setTo(x, y);
        }

        public bool MoveBy(float dx, float dy, bool checkFoot)
        {
            // Without foot checking, the mover is moved by the offset through setTo and the call
            // always reports success. With foot checking, moveWithFoot's result is returned.
            if (!checkFoot)
            {
                Mover.setTo(Mover.x + dx, Mover.y + dy);
                return true;
            }
            return Mover.moveWithFoot(dx, dy, null, null, null, false, false);
        }

        public bool MoveToLabel(string label)
        {
            // Returns false without moving when the mover has no map or the label point is
            // missing.
            if (Mover.Mp?.getLabelPoint(label) == null)
            {
                return false;
            }
            Mover.setToLabelPt(label, 0f, 0f);
            return true;
        }

        public void SetVelocity(float vx, float vy)
        {
            // A mover with physics receives only the horizontal speed; vy is used only when
            // getPhysic returns null.
            var phys = Mover.getPhysic();
            if (phys == null)
            {
                Mover.setVelocityForce(vx, vy);
                return;
            }
            phys.setWalkXSpeed(vx, true, false);
        }

        public void SetFacing(bool right, bool forceSprite)
        {
            Mover.setAim(right ? XX.AIM.R : XX.AIM.L, forceSprite);
        }

        public bool PoseIs(string pose)
        {
            return Mover.SpPoseIs(pose);
        }

        public void SetPose(string pose)
        {
            Mover.SpSetPose(pose);
        }

        public abstract void CureHp(int amount);
        public abstract void CureMp(int amount);
        public abstract int ApplyHpDamage(int amount, bool force);
        public abstract int ApplyMpDamage(int amount, bool force);
        /// <summary>
        /// Does nothing by default. EventItemBody overrides it to swap movement patterns.
        /// </summary>
        public virtual void SetMovementControlled(bool on)
        {
        }
    }
}
