/* Stand-in for the game's enemy types (nel): NelEnemy with its AI (NAI, NaTicket), the enemy table (NDAT, NOD),
 * enemy drawers and animators (EnemyMeshDrawer, EnemyAnimatorBase, EnemyAnimatorPxl) and the city caster AI. Plain state. */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using XX;
using m2d;

namespace nel
{
    public class NOD { public class BasicData { public string key; } }

    public class NDAT
    {
        public struct TypeAndId { public bool valid; public string type; public int id; }
        public static readonly Dictionary<string, NOD.BasicData> OData = new Dictionary<string, NOD.BasicData>();
        public static TypeAndId getTypeAndId(string key) => new TypeAndId { valid = key != null && OData.ContainsKey(key), type = key };
        public static bool getResources(NelM2DBase M2D, string key) => getTypeAndId(key).valid;
        public static NelEnemy createByKey(Map2d Mp, string key, string name_suffix)
        {
            if (!getTypeAndId(key).valid) return null;
            NelEnemy En = new GameObject(key + name_suffix).AddComponent<NelEnemy>();
            En.key = key + name_suffix;
            Mp?.assignMover(En, false);
            return En;
        }
    }

    public class NaTicket
    {
        public NAI.TYPE type; public int priority; public float t;
        private bool quitted, finalized;
        public NaTicket(NAI.TYPE _type, int _priority) { type = _type; priority = _priority; }
        public bool isError() => false;
        public bool isQuit() => quitted;
        public bool isQuitFinlized() => finalized;
        public void quit() { quitted = true; finalized = true; }
    }

    public class NAI
    {
        public enum TYPE { NONE, WAIT, WALK, BACK_STEP, DISCOVERED, PUNCH, MAG }
        [Flags] public enum FLAG { NONE = 0, LOOKAT_PC = 1, AWAKEN = 2 }
        public delegate M2Attackable FnSearchPlayer(NelEnemy En, float fix_awake_length);
        public readonly NelEnemy En;
        public FnSearchPlayer FD_SearchPlayer;
        public M2Attackable AimPr;
        public float awake_length = 1f;
        public bool is_active_border, is_awaken;
        public FLAG flags;
        private readonly List<NaTicket> ATicket = new List<NaTicket>();
        public NAI(NelEnemy _En) { En = _En; FD_SearchPlayer = SearchPlayerDefault; }
        public bool HasF(FLAG f) => (flags & f) != 0;
        public NaTicket getCurTicket() => ATicket.Count > 0 ? ATicket[0] : null;
        public NaTicket AddTicket(TYPE type, int priority, bool front)
        {
            NaTicket T = new NaTicket(type, priority);
            if (front) ATicket.Insert(0, T); else ATicket.Add(T);
            return T;
        }
        public NaTicket AddTicketBackStep(int priority, float min_len, float max_len, bool front) => AddTicket(TYPE.BACK_STEP, priority, front);
        public NaTicket AddMoveTicketFor(float depx, float depy, NaTicket Dep, bool front = false, TYPE type = TYPE.WALK) => AddTicket(type, 0, front);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool consider(float fcnt, float TS)
        {
            ATicket.RemoveAll(T => T.isQuitFinlized());
            if (FD_SearchPlayer != null) AimPr = FD_SearchPlayer(En, 0f);
            return true;
        }
        public M2Attackable SearchPlayerDefault(NelEnemy En, float fix_awake_length) => SearchPlayerDefaultS(En, fix_awake_length, 0f, 0f, 0f, 0f);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static M2Attackable SearchPlayerDefaultS(NelEnemy En, float fix_awake_length, float nearcheck_thresh, float mpf_front, float len_add_switching, float len_add_switching_od)
            => (M2DBase.Instance as NelM2DBase)?.PlayerNoel;
        public static float getSeachPrPow(NelEnemy En, M2Attackable Target, float fix_awake_length, float nearcheck_thresh, float mpf_front, float len_add_switching, float len_add_switching_od)
            => Target == null ? 1000f : 1f;
    }

    public class NelEnemy : M2Attackable, NelM2Attacker
    {
        public enum STATE { STAND, WALK, ATTACK, DAMAGE, DIE, SUMMONED }
        public STATE state;
        public bool event_enemy_flag;
        public uint smn_xorsp;
        public EnemyAnimatorBase Anm;
        private MGHIT mg_hit_ = MGHIT.PR;
        private NAI Nai;
        public MGHIT mg_hit { [MethodImpl(MethodImplOptions.NoInlining)] get => mg_hit_; }
        public NAI getAI() => Nai ??= new NAI(this);
        public bool isNormalState() => state == STATE.STAND || state == STATE.WALK;
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual void appear(Map2d Mp, NOD.BasicData Nod) => appear(Mp);
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual int applyDamage(NelAttackInfo Atk, ref HITTYPE hittype, bool force) => Atk == null ? 0 : applyHpDamage(Atk.hpdmg0, force, Atk);
        [MethodImpl(MethodImplOptions.NoInlining)] public void changeState(STATE st) => state = st;
        [MethodImpl(MethodImplOptions.NoInlining)] public void changeStateToDie() { state = STATE.DIE; hp = 0; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void prepareVanish() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void initDeathEffect() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public override void cureHp(int val) => base.cureHp(val);
        [MethodImpl(MethodImplOptions.NoInlining)] public int addHpWithAbsorbing(int val) { int pre = hp; cureHp(val); return hp - pre; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void quitOverDrive() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void addKnockbackVelocity(float v0, AttackInfo Atk, M2Attackable Another, FOCTYPE foc_type) => vx += Another != null && Another.x > x ? -v0 : v0;
        public void quitSummonAndAppear(bool immediate) => state = STATE.STAND;
    }

    public class EnemyMeshDrawer
    {
        public MeshDrawer MdNormal;
        [MethodImpl(MethodImplOptions.NoInlining)] protected void BasicColorInit(MeshDrawer Md) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void setBorderColor(C32 C) { }
    }
    public class EnemyAnimatorBase : EnemyMeshDrawer
    {
        public NelEnemy Mv;
        public bool need_fine_mesh;
    }
    public class EnemyAnimatorPxl : EnemyAnimatorBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)] protected void clearBaseMd() { }
    }

    public class CityCasterAITD
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public string consider() => "";
    }
    public class CityCasterAssister : CityCasterAITD { public M2Mover Mv; }
}
