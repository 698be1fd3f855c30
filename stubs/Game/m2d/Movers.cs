/* Stand-in for the game's m2d movers: M2Mover, attackable bodies (M2Attackable, M2AttackableP, M2MoverPr),
 * event items and their move patterns, rays and hit kinds, status effects (M2Ser) and attack info.
 * Positions, velocities, hp/mp and flags are plain state; runPre steps nothing. */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using XX;

namespace m2d
{
    [Flags] public enum HITTYPE { UNKNOWN = 0, EN = 1, PN = 2, EX = 4, ALL = 7 }
    [Flags] public enum RAYHIT { NONE = 0, HIT = 1 }
    public enum FOCTYPE { NONE }
    public enum SER { NONE, POISON, SLOW }
    public enum DRAW_ORDER { CHARACTER }

    public interface IM2RayHitAble
    {
        HITTYPE getHitType(M2Ray ray);
        Vector2 getTargetPos();
    }

    public partial class AttackInfo { }

    public partial class M2Phys
    {
        public M2Mover Mv;
        public M2Phys(M2Mover Mv) { this.Mv = Mv; }
        public void setWalkXSpeed(float v, bool a = false, bool b = false) => Mv.vx = v;
    }

    public partial class M2Mover : MonoBehaviour
    {
        public string key;
        public Map2d Mp;
        public float x, y, vx, vy, sizex = 0.5f, sizey = 0.5f, TS = 1f, baseTS = 1f, CLENM = 1f;
        public float mleft => x - sizex;
        public float mright => x + sizex;
        public float mtop => y - sizey;
        public float mbottom => y + sizey;
        public bool destructed, divide_clen_size, move_script_active;
        public AIM aim = AIM.R;
        public string pose_title;
        private M2Phys Phy;
        public bool is_right => aim == AIM.R;
        public M2Phys getPhysic() => Phy ??= new M2Phys(this);
        public virtual void appear(Map2d Mp) { this.Mp = Mp; }
        /// <summary>
        /// In this stub runPre steps nothing. A mover's position changes only through setTo,
        /// moveWithFoot, the velocity setters and M2Physics.Step, which adds vx·TS and vy·TS once a
        /// frame.
        /// </summary>
        public virtual void runPre() { }
        public M2Mover setTo(float x, float y) { this.x = x; this.y = y; return this; }
        public void setToLabelPt(string label, float shiftx = 0f, float shifty = 0f)
        {
            M2LabelPoint Lp = Mp?.getLabelPoint(label);
            if (Lp != null) setTo(Lp.mapfocx + shiftx, Lp.mapfocy + shifty);
        }
        /// <summary>
        /// This stub ignores the last five arguments and any ground or wall: it shifts x and y by
        /// dx and dy and always returns true.
        /// </summary>
        public bool moveWithFoot(float dx, float dy, object a = null, object b = null, object c = null, bool d = false, bool e = false) { x += dx; y += dy; return true; }
        public void setVelocityForce(float vx, float vy) { this.vx = vx; this.vy = vy; }
        public void setAim(AIM a, bool sprite_force_aim_set = false) => aim = a;
        public bool SpPoseIs(string pose) => pose_title == pose;
        public void SpSetPose(string pose, int reset_anmf = -1) => pose_title = pose;
        public bool isMoveScriptActive(bool including_waiting = false) => move_script_active;
        public virtual void destruct() { destructed = true; Mp?.removeMover(this); }
    }

    public partial class M2Attackable : M2Mover, IM2RayHitAble
    {
        public int hp = 1, maxhp = 1, mp, maxmp;
        public HITTYPE hittype = HITTYPE.EN;
        public M2Ser Ser;
        public bool is_alive => hp > 0 && !destructed;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual int applyHpDamage(int val, bool force = false, AttackInfo Atk = null) { int d = Math.Min(hp, Math.Max(0, val)); hp -= d; return d; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual int applyMpDamage(int val, bool force = false, AttackInfo Atk = null) { int d = Math.Min(mp, Math.Max(0, val)); mp -= d; return d; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void cureHp(int val) => hp = Math.Min(maxhp, hp + val);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void cureMp(int val) => mp = Math.Min(maxmp, mp + val);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void runPre() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual RAYHIT can_hit(M2Ray Ray) => is_alive ? RAYHIT.HIT : RAYHIT.NONE;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual HITTYPE getHitType(M2Ray ray) => hittype;
        public Vector2 getTargetPos() => new Vector2(x, y);
    }

    public partial class M2AttackableP : M2Attackable { }

    public partial class M2MoverPr : M2AttackableP
    {
        /// <summary>
        /// Every input query on this player stub returns false, so no key ever reads as held,
        /// pushed or released. The check key reaches map events only through IN.check_pd.
        /// </summary>
        public virtual void refineMoveKey(bool ignore_keypushdown = false) { }
        public virtual bool isRO(int press = 0, bool ignore_lockmove = false) => false;
        public virtual bool isLO(int press = 0, bool ignore_lockmove = false) => false;
        public virtual bool isTO(int press = 0) => false;
        public virtual bool isBO(int press = 0) => false;
        public virtual bool isJumpO(int press = 0) => false;
        public virtual bool isRunO() => false;
        public virtual bool isRU() => false;
        public virtual bool isLU() => false;
        public virtual bool isRU(int holded_alloc, bool kill_flag = true) => false;
        public virtual bool isLU(int holded_alloc, bool kill_flag = true) => false;
        public virtual bool isTU() => false;
        public virtual bool isBU() => false;
        public virtual bool isJumpU() => false;
        public virtual bool isRP(int press_max = 1, bool ignore_lockmove = false) => false;
        public virtual bool isLP(int press_max = 1, bool ignore_lockmove = false) => false;
        public virtual bool isTP(int press_max = 1) => false;
        public virtual bool isBP(int press_max = 1) => false;
        public virtual bool isTargettingU(int alloc_frame = 1) => false;
        public virtual bool isJumpPD(int alloc_frame = 1) => false;
        public virtual bool isRunningRO(out bool stick_over) { stick_over = false; return false; }
        public virtual bool isRunningLO(out bool stick_over) { stick_over = false; return false; }
        public virtual bool isRunningPD(int alloc_frame = 1) => false;
        public virtual bool isRunningU(int alloc_frame = 1) => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isAtkO() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isAtkPD() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isAtkU() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isEvadeO() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isEvadePD() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isEvadeU() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isMagicO() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isMagicStickO() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isMagicNeutralO() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isMagicPD() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isMagicStickPD() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isMagicNeutralPD() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isMagicU() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isActionO() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isActionPD() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isArrowPushHard() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isBOThroughLift() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isSubmitO() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isSubmitPD() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isTargettingPD() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isTargettingO() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isCheckO() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isCheckPD() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isCancelO() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isCancelPD() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isCancelU() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isMenuPD() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isMagicLO() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isMagicLPD() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isMagicRO() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isMagicRPD() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isMagicTO() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isMagicTPD() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isMagicBO() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool isMagicBPD() => false;
    }

    public partial class M2EventItem : M2Mover
    {
        public enum MOV_PAT { NONE, WALK_ABS }
        public M2MovePat MPat;
        public string check_desc_name;
        public readonly Dictionary<string, string> OCmd = new Dictionary<string, string>();
        public M2LabelPoint Area;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void appear(Map2d Mp) => base.appear(Mp);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void runPre() => MPat?.run(TS);
        public void setMovePattern(string pattern) => M2MovePat.createMovePattern(null, pattern, this, ref MPat);
        public void setMovePattern(StringHolder Line) => M2MovePat.createMovePattern(Line, Line?.getIndex(1), this, ref MPat);
        public void setToArea(M2LabelPoint Lp) { Area = Lp; if (Lp != null) setTo(Lp.mapfocx, Lp.mapfocy); }
        public void assign(string type, string command, bool overwrite = false) { if (overwrite || !OCmd.ContainsKey(type)) OCmd[type] = command; }
    }

    public partial class M2MovePat
    {
        public M2EventItem Mv;
        public M2EventItem.MOV_PAT type;
        public M2MovePat(M2EventItem Mv, M2EventItem.MOV_PAT type) { this.Mv = Mv; this.type = type; }
        /// <summary>
        /// In this stub, run always returns false and moves nothing, so an event item's MPat never
        /// walks it.
        /// </summary>
        public virtual bool run(float fcnt) => false;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool createMovePattern(StringHolder Line, string pattern, M2EventItem Mv, ref M2MovePat MPat)
        {
            // The pattern text and Line are not parsed: any non-empty pattern gives a WALK_ABS
            // pattern, and a null or empty one clears MPat.
            MPat = string.IsNullOrEmpty(pattern) ? null : new M2MovePat(Mv, M2EventItem.MOV_PAT.WALK_ABS);
            return MPat != null;
        }
    }

    public partial class M2Ray
    {
        public partial class M2RayHittedItem { public IM2RayHitAble Mv; public HITTYPE type; }
        public M2Mover Caster;
        public Map2d Mp;
        public HITTYPE hittype;
        public readonly List<M2RayHittedItem> AHitted = new List<M2RayHittedItem>();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Cast()
        {
            AHitted.Clear();
            if (Mp == null) return 0;
            foreach (M2Mover Mv in Mp.getVectorMover())
                if (Mv is M2Attackable A && A != Caster && A.can_hit(this) != RAYHIT.NONE)
                {
                    HITTYPE t = A.getHitType(this) & hittype;
                    if (t != HITTYPE.UNKNOWN) AHitted.Add(new M2RayHittedItem { Mv = A, type = t });
                }
            return AHitted.Count;
        }
    }

    public partial class M2PxlAnimatorRT { public M2Mover Mv; public string pose_title; }

    public partial class M2SerItem { public SER ser; public float maxt; public M2SerItem(SER ser, float maxt) { this.ser = ser; this.maxt = maxt; } }

    public partial class M2Ser
    {
        public M2Mover Mv;
        public long ser_bits;
        private readonly Dictionary<SER, M2SerItem> O = new Dictionary<SER, M2SerItem>();
        public M2Ser(M2Mover Mv = null) { this.Mv = Mv; }
        public bool has(SER ser) => (ser_bits & (1L << (int)ser)) != 0L;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public M2SerItem Add(SER ser, float maxt = -1f)
        {
            ser_bits |= 1L << (int)ser;
            if (!O.TryGetValue(ser, out M2SerItem I)) O[ser] = I = new M2SerItem(ser, maxt);
            return I;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void removeBit(SER ser) { ser_bits &= ~(1L << (int)ser); O.Remove(ser); }
        public void clear() { ser_bits = 0L; O.Clear(); }
    }

    public partial class M2CityCaster : M2Attackable
    {
        public M2CityCaster(float x, float y) { this.x = x; this.y = y; }
    }
}
