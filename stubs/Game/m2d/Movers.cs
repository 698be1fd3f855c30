/* Stand-in for the game's m2d movers: M2Mover, attackable bodies (M2Attackable, M2AttackableP, M2MoverPr),
 * event items, move patterns, rays and hit kinds, status effects (M2Ser) and attack info. Plain state. */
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
    public enum SER { NONE }
    public interface IM2RayHitAble { }
    public class AttackInfo { }
    public class M2Mover : MonoBehaviour { }
    public class M2Attackable : M2Mover, IM2RayHitAble { }
    public class M2AttackableP : M2Attackable { }
    public class M2MoverPr : M2AttackableP { }
    public class M2EventItem : M2Mover { public enum MOV_PAT { WALK_ABS } }
    public class M2MovePat { }
    public class M2Ray { }
    public class M2PxlAnimatorRT { }
    public class M2Ser { }
    public class M2SerItem { }
    public class M2CityCaster : M2Attackable { }
}
