/* Stand-in for the game's player types (nel): PR/PRNoel/PRMain with their helpers, skills (M2PrSkill, PrSkill,
 * SkillManager, MagicSelector, UiSkillManageBox), staffs (CaneManager, PrCaneEquip), the player animators, enhancers (ENHA),
 * magic items and item bombs (MagicItem, MgItemBomb, MGKIND, MGHIT) and the caster/attacker interfaces. Plain state. */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using XX;
using m2d;
using PixelLiner;
using PixelLiner.PixelLinerLib;

namespace nel
{
    /// <summary>
    /// PR's constructor gives it an M2PrSkill, which owns a MagicSelector and a PrCaneEquip.
    /// switchCane by item looks its cane up in CaneManager.OCane, so reloadScript, which fills
    /// OCane with only the default cane, has to run first or the equip's Src stays null.
    /// CreateMagicForItemBomb asks the map's magic container for a simple bomb that hits stamps and
    /// enemies, then attaches the item and grade to it as Other. MgItemBomb.run advances the
    /// magic's phase and reports it alive until it is killed, and draw copies col_stroke_add0 into
    /// drawn_stroke_add0. ENHA.fineEnhancerStorage takes max_slot from the precious storage's count
    /// of the enhancer_slot item and adds the cost of every enhancer whose top grade has bit 2 set.
    /// UiSkillManageBox.writeBinaryTo appends four bytes per selected skill id, writing 0 for a
    /// null slot, and several other handlers have empty bodies or return fixed values.
    /// </summary>
    public enum MGKIND { NONE = 0, BOMB_SIMPLE = 1, BOMB_MAGIC = 2, BOMB_MONEY = 3 }
    [Flags] public enum MGHIT { NONE = 0, EN = 1, PR = 2, STAMP = 4, ENEMY = EN, HIT_ENEMY = EN, HIT_PLAYER = PR, CRADLE_TARGETED = 1 << 30 }

    public interface M2MagicCaster
    {
        bool disappearing { get; }
        Vector2 getCenter();
        float getCastableMp();
        bool canHoldMagic(MagicItem Mg);
    }
    public interface NelM2Attacker { int applyDamage(NelAttackInfo Atk, ref HITTYPE hittype, bool force); }

    public partial class NelAttackInfo : AttackInfo
    {
        public M2Attackable AttackFrom;
        public int hpdmg0, mpdmg0;
        public MGATTR attr;
        public NDMG ndmg;
        public float burst_vx, burst_vy, knockback_len, knockback_ratio_p = 1f, hit_x, hit_y;
        public NelAttackInfo HitXy(float x, float y, bool fix) { hit_x = x; hit_y = y; return this; }
    }

    public partial class MagicItem
    {
        public M2MagicCaster Caster;
        public MGKIND kind;
        public MGHIT hittype;
        public int id, phase;
        public NelAttackInfo Atk0 = new NelAttackInfo();
        public bool killed, isPreparingCircle, is_normal_attack;
        public float sx, sy;
        public object Other;
        public MagicNotice Mn = new MagicNotice();
        public partial class MagicNotice { public MnHit _1 = new MnHit(); }
        public partial class MnHit { public float thick = 1f; }
    }

    public partial class MgItemBomb
    {
        public partial class MgBombMem { public NelItem Data; public int grade; public MgBombMem InitItem(NelItem Itm, int _grade) { Data = Itm; grade = _grade; return this; } }
        public uint col_stroke_add0 = 0xFFFFFFFF, col_stroke_add1 = 0xFFFFFFFF, col_stroke_sub0 = 0xFF000000, col_stroke_sub1 = 0xFF000000, col_explode_sub_circle = 0x77000000;
        [MethodImpl(MethodImplOptions.NoInlining)] public bool run(MagicItem Mg, float fcnt) { if (Mg != null) Mg.phase++; return Mg != null && !Mg.killed; }
        [MethodImpl(MethodImplOptions.NoInlining)] public bool draw(MagicItem Mg, float fcnt) { if (Mg != null) drawn_stroke_add0 = col_stroke_add0; return Mg != null; }
    }

    public partial class PrPoseContainer { public class NFrame { public int rod_layer = -1; } }

    public partial class PrAnimator
    {
        public readonly PR Pr; public readonly PrPoseContainer PCon;
        public M2PxlAnimatorRT Anm;
        public ElecTraceDrawer HoldMagicElec;
        public PrAnimator(PR _Pr, M2PxlAnimatorRT _Anm, PrPoseContainer _PCon) { Pr = _Pr; Anm = _Anm; PCon = _PCon; }
        public Map2d Mp => Pr?.Mp;
        public void initS(M2PxlAnimatorRT _Anm) => Anm = _Anm;
        public Vector2 FD_ElecGetPos() => Pr != null ? new Vector2(Pr.x, Pr.y) : Vector2.zero;
        [MethodImpl(MethodImplOptions.NoInlining)] protected bool drawEffectMagicElecInner(EffectItem E, M2DrawBinder Ed) => HoldMagicElec != null;
    }
    public partial class PrNoelAnimator : PrAnimator
    {
        public CaneManager.CaneItem CurCane;
        public float cane_target_x, cane_target_y;
        public PrNoelAnimator(PR _Pr, M2PxlAnimatorRT _Anm, PrPoseContainer _PCon) : base(_Pr, _Anm, _PCon) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void reentryMainMeshFrameInnerEnableLayer(PrPoseContainer.NFrame CurFrame, int i, PxlLayer L) { }
    }

    public partial class CaneManager
    {
        public enum ANGLE { NORMAL, UP, DOWN }
        public partial class CaneItem
        {
            public readonly string key;
            public string item_key;
            public bool is_default, prepared, pxl_loaded;
            public float[] near_power, far_power, near_reach, near_punch_speed, castspeed, lockon_power, stability, mp_use_ratio, neutral,
                near_shotgun_power, mana_splash_ratio, drain_after_lock, castspeed_overhold, magic_prepare_speed;
            public float cane_target_x = -48f;
            public Color32 ColSphere = new Color32(247, 175, 200, 255);
            public PxlLayer[][] AAImg;
            public CaneItem(string _key) { key = _key; item_key = _key; }
            public void copyFromDefaultAlreadyDefined(CaneItem Src) { AAImg = Src.AAImg; prepared = Src.prepared; }
            [MethodImpl(MethodImplOptions.NoInlining)] public float grab_shift_level(ANGLE t) => 0f;
            [MethodImpl(MethodImplOptions.NoInlining)] public bool preparePxl() => prepared = pxl_loaded = true;
            [MethodImpl(MethodImplOptions.NoInlining)] public void releasePxl() => prepared = false;
            [MethodImpl(MethodImplOptions.NoInlining)] public void attachCaneImage() { }
        }
        public static Dictionary<string, CaneItem> OCane;
        public static CaneItem DefaultCane;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void reloadScript(bool force)
        {
            OCane = new Dictionary<string, CaneItem>();
            DefaultCane = OCane["cane_default"] = new CaneItem("cane_default") { is_default = true, prepared = true };
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int copyToStorage(ItemStorage Dest, Func<CaneItem, bool> FD_available)
        {
            int n = 0;
            if (OCane != null) foreach (CaneItem C in OCane.Values) if (FD_available == null || FD_available(C)) n++;
            return n;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void writeBinaryTo(ByteArray Ba) { }
    }

    public partial class PrCaneEquip
    {
        public CaneManager.CaneItem Src; public int grade;
        public CaneManager.CaneItem getSrcCane() => Src;
        public void setSrcCane(CaneManager.CaneItem _Src, int _grade) { Src = _Src; grade = _grade; }
    }

    public partial class MagicSelector
    {
        public MGKIND cur = MGKIND.NONE;
        public MGKIND GetCurent(bool consider_lock) => cur;
    }

    public partial class PrSkill
    {
        public readonly string key;
        public ushort id;
        public bool visible, first_visible, always_enable, obtained;
        private bool enabled_;
        public bool enabled { get => enabled_; [MethodImpl(MethodImplOptions.NoInlining)] set => enabled_ = value; }
        public byte manip_bits, manip_default_bits, manip_max;
        public bool manip_multi;
        public PrSkill(string _key, ushort _id) { key = _key; id = _id; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Obtain(bool no_enable = false) { obtained = visible = true; if (!no_enable) enabled = true; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void ReleaseObtain() { obtained = visible = enabled = false; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void Show() => visible = true;
    }

    public partial class SkillManager
    {
        private static NDic<PrSkill> OSkill = new NDic<PrSkill>();
        public static PxlPose PPose;
        public static NDic<PrSkill> getSkillDictionary() => OSkill;
        public static PrSkill Get(string key) => key != null && OSkill != null && OSkill.TryGetValue(key, out PrSkill S) ? S : null;
        [MethodImpl(MethodImplOptions.NoInlining)] public static void newGame() { foreach (PrSkill S in OSkill.Values) { S.ReleaseObtain(); S.visible = S.first_visible = false; } }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void readBinaryFrom(ByteReader Ba) { }
    }

    public partial class UiSkillManageBox
    {
        public static PrSkill[] ASelected;
        [MethodImpl(MethodImplOptions.NoInlining)] public static void writeBinaryTo(ByteArray Ba) { if (ASelected != null) foreach (PrSkill Sk in ASelected) Ba.writeUInt(Sk?.id ?? 0u); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void fnSkillEnableChanged(PrSkill Sk) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public bool fnClickCheckboxEnable(aBtn B) { return true; }
        [MethodImpl(MethodImplOptions.NoInlining)] public bool fnClickManipRow(aBtn B) { return true; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void deactivateManip() { }
    }

    public partial class M2PrSkill
    {
        public readonly PR Pr;
        public MagicSelector MagicSel = new MagicSelector();
        public PrCaneEquip CaneEquip = new PrCaneEquip();
        public M2PrSkill(PR _Pr) { Pr = _Pr; }
        public static void resetSkillConnectionWhole(bool force) { }
        public int runPre() => 0;
        public PrCaneEquip getCurrentCaneEquip() => CaneEquip;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static MagicItem CreateMagicForItemBomb(PR Pr, NelItem Itm, int grade)
        {
            MagicItem Mg = Pr?.NM2D?.MGC?.setMagic(Pr, MGKIND.BOMB_SIMPLE, MGHIT.STAMP | MGHIT.ENEMY);
            if (Mg != null) Mg.Other = new MgItemBomb.MgBombMem().InitItem(Itm, grade);
            return Mg;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool switchCane(NelItem Itm, int grade, bool binary_loading) { CaneEquip.Src = Itm != null && CaneManager.OCane != null && CaneManager.OCane.TryGetValue(Itm.key, out CaneManager.CaneItem C) ? C : null; CaneEquip.grade = grade; return true; }
        public bool switchCane(CaneManager.CaneItem Cane, int grade, bool binary_loading) { CaneEquip.Src = Cane; CaneEquip.grade = grade; return true; }
    }

    public partial class ENHA
    {
        public partial class Enhancer { public readonly string key; public int cost; public Enhancer(string _key, int _cost) { key = _key; cost = _cost; } }
        public static List<Enhancer> AEh = new List<Enhancer>();
        public static PxlSequence SqImgIcon;
        public static int max_slot = 4, using_slot;
        /// <summary>By the enhancer's key or its item's key (Enhancer_&lt;key&gt;, how the enhancer storage keys its entries).</summary>
        public static Enhancer Get(string key) => AEh?.Find(E => E.key == key || "Enhancer_" + E.key == key);
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool attachEnhancer(Enhancer E, bool attach) => E != null;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void fineEnhancerStorage(ItemStorage StPrecious, ItemStorage StEnhancer)
        {
            using_slot = 0;
            max_slot = StPrecious.getCount(NelItem.GetById("enhancer_slot"));
            foreach (KeyValuePair<string, ItemStorage.ObtainInfo> kv in StEnhancer.getWholeInfoDictionary())
                if ((kv.Value.top_grade & 2) != 0) using_slot += Get(kv.Key)?.cost ?? 0;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void newGame() => using_slot = max_slot = 0;
    }

    public partial class EpManager { public readonly PR Pr; public EpManager(PR _Pr) { Pr = _Pr; } public void newGame() { } }
    public partial class PrVoiceController { public readonly PR Pr; public readonly string src, key; public PrVoiceController(PR _Pr, string _src, string _key) { Pr = _Pr; src = _src; key = _key; } }
    public partial class BetobetoManager { public readonly string key; public BetobetoManager(string _key) { key = _key; } }
    public partial class AbsorbManagerContainer { public readonly int max; public readonly PR Pr; public AbsorbManagerContainer(int _max, PR _Pr) { max = _max; Pr = _Pr; } }
    public partial class AnimationShuffler { public readonly PR Pr; public AnimationShuffler(PR _Pr) { Pr = _Pr; } }
    public partial class EggController { public void newGame(bool clear_all) { } }
    public partial class GaugeBreaker { public void reset() { } }
    public partial class UiPrStatus { public void destruct() { } }

    public partial class PR : M2MoverPr, NelM2Attacker, M2MagicCaster, NelItem.IItemUser
    {
        public enum STATE { NORMAL, DAMAGE, DOWN, GAMEOVER }
        public STATE state, current_state;
        public float ep;
        public string snd_key = "noel";
        public int manip;
        public NelM2DBase NM2D => M2DBase.Instance as NelM2DBase;
        public M2PrSkill Skill;
        public EpManager EpCon; public PrVoiceController VO; public BetobetoManager BetoMng; public AbsorbManagerContainer AbsorbCon;
        public AnimationShuffler SfPose; public EggController EggCon = new EggController(); public GaugeBreaker GaugeBrk = new GaugeBreaker();
        public UiPrStatus UP;
        public PR() { Skill = new M2PrSkill(this); Ser = new M2Ser(this); }
        public bool disappearing => destructed || !is_alive;
        public Vector2 getCenter() => new Vector2(x, y);
        public float getCastableMp() => mp;
        public bool canHoldMagic(MagicItem Mg) => Mg != null && Mg.isPreparingCircle;
        public virtual void newGame() => current_state = state = STATE.NORMAL;
        [MethodImpl(MethodImplOptions.NoInlining)] public override void appear(Map2d Mp) => base.appear(Mp);
        public void setToDefaultPosition(bool immediate, Map2d Mp) { }
        public virtual void createAnimator(ref PrAnimator animator) { }
        public virtual void PadVib(string vib_key, float level = 1f) { }
        public virtual bool runUi() => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual int applyDamage(NelAttackInfo Atk, ref HITTYPE hittype, bool force) => Atk == null ? 0 : applyHpDamage(Atk.hpdmg0, force, Atk);
        [MethodImpl(MethodImplOptions.NoInlining)] public void changeState(STATE st) => current_state = state = st;
        [MethodImpl(MethodImplOptions.NoInlining)] public override void cureHp(int val) => base.cureHp(val);
        [MethodImpl(MethodImplOptions.NoInlining)] public void cureFull(bool show_effect = true, bool hp = true, bool mp = true, bool ep = true, bool duration = true)
        { if (hp) this.hp = maxhp; if (mp) this.mp = maxmp; if (ep) this.ep = 0f; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void recoverFromGameOver() { hp = maxhp; changeState(STATE.NORMAL); }
        [MethodImpl(MethodImplOptions.NoInlining)] public void executeScapecatRespawn() => hp = Math.Max(1, hp);
        [MethodImpl(MethodImplOptions.NoInlining)] public void debugSetHp(int val) => hp = Math.Clamp(val, 0, maxhp);
        [MethodImpl(MethodImplOptions.NoInlining)] public void addKnockbackVelocity(float v0, AttackInfo Atk, M2Attackable Another, FOCTYPE foc_type) => vx += Another != null && Another.x > x ? -v0 : v0;
    }
    public partial class PRNoel : PR
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public override void newGame() => base.newGame();
        [MethodImpl(MethodImplOptions.NoInlining)] public void readBinaryFrom(ByteReader Ba) { }
    }
    public partial class PRMain : PRNoel { }
}

namespace m2d
{
    // Named by AI/AiHit.cs with only m2d imported, so it lives in m2d; declared here because NelAttackInfo needs it.
    public enum NDMG { DEFAULT, NORMAL }
}
