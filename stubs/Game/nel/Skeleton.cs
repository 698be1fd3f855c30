/* Stand-in for the game's nel types (Assembly-CSharp): skeletons of the types, their kinds, bases and nested types. */
using UnityEngine;
using XX;
using m2d;

namespace nel
{
    public interface M2MagicCaster { }
    public interface NelM2Attacker { }
    public enum MGKIND { NONE = 0, BOMB_SIMPLE = 1, BOMB_MAGIC = 2, BOMB_MONEY = 3 }
    [System.Flags] public enum MGHIT { NONE = 0, EN = 1, PR = 2, STAMP = 4, ENEMY = EN, HIT_ENEMY = EN, HIT_PLAYER = PR, CRADLE_TARGETED = 1 << 30 }
    public partial class CaneManager { public enum ANGLE { } public partial class CaneItem { } }
    public partial class ENHA { public partial class Enhancer { } }
    public partial class NAI { public enum TYPE { } [System.Flags] public enum FLAG { } public delegate M2Attackable FnSearchPlayer(NelEnemy En); }
    public partial class UiCFG { public enum CATEG { } public enum STATE { } public delegate void FnCfgTabCreateAfter(Designer Tab, CATEG categ); }
    public partial class PrPoseContainer { public partial class NFrame { } }
    public partial class NOD { public partial class BasicData { } }
    public partial class UiBoxDesignerFamily : MonoBehaviour { public enum MASKTYPE { FULL, CONTENT } }
    public partial class UiBoxDesigner : Designer { }
    public partial class UiBox : MonoBehaviour { }
    public partial class MgItemBomb { public partial class MgBombMem { } }
    public partial class MagicItem { }
    public partial class M2PrSkill { }
    public partial class PrSkill { }
    public partial class SkillManager { }
    public partial class UiSkillManageBox { }
    public partial class NelEnemy : M2Attackable, NelM2Attacker { public enum STATE { } }
    public partial class PR : M2MoverPr, NelM2Attacker, M2MagicCaster, NelItem.IItemUser { public enum STATE { } }
    public partial class PRMain : PR { }
    public partial class NAI { }
    public partial class NaTicket { }
    public partial class NDAT { }
    public partial class CityCasterAITD { }
    public partial class EnemyMeshDrawer : MeshDrawer { }
    public partial class EnemyAnimatorPxl { }
    public partial class PrAnimator { }
    public partial class PrNoelAnimator : PrAnimator { }
    public partial class UiCFG { }
    public partial class CfgEntry { }
    public partial class CFGSP { }
    public partial class aBtnNel : aBtn { }
    public partial class ColumnRowNel : ColumnRow { }
    public partial class ButtonSkinNelUi { }
    public partial class M2MvColliderCreatorNoelCane { }
    public partial class NelAttackInfo { }
    public partial class UiGMCCfg : nel.gm.UiGMC { }
}
namespace nel.gm
{
    public enum CATEG { NONE = 0 }
    public partial class UiGameMenu : MonoBehaviour { }
    public partial class UiGMC { }
}
namespace nel.title { public partial class SceneTitleTemp : MonoBehaviour { public enum STATE { } } }
