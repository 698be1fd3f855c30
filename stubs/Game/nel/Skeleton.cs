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
    public partial class NelItem
    {
        public enum CATEG { NONE = 0, ETC = 1, FOOD_EATTABLE = 2, FOOD_WATER = 4 }
        public interface IItemUser { }
    }
    public partial class ItemStorage { public partial class ObtainInfo { } public interface IRow { } }
    public partial class NelItemManager { public partial class NelItemDrop { } }
    public partial class CaneManager { public enum ANGLE { } public partial class CaneItem { } }
    public partial class ENHA { public partial class Enhancer { } }
    public partial class QuestTracker { public partial class Quest { } public partial class QuestProgress { } }
    public partial class SVD { public partial class sFile { } }
    public partial class NAI { public enum TYPE { } [System.Flags] public enum FLAG { } public delegate M2Attackable FnSearchPlayer(NelEnemy En); }
    public partial class UiCFG { public enum CATEG { } public enum STATE { } public delegate void FnCfgTabCreateAfter(Designer Tab, CATEG categ); }
    public partial class Stomach { public partial class DishInStomach { } }
    public partial class WholeMapItem { public partial class WMTransferPoint { } }
    public partial class RCP { public partial class Recipe { } public partial class RecipeIngredient { } }
    public enum RP_CATEG { UNDEFINED, COOK, ALCHE, ALCHE_ACT, AROMA }
    public enum RPI_CATEG { }
    public partial class RecipeDish { }
    public partial class PrPoseContainer { public partial class NFrame { } }
    public partial class CoinStorage { public enum CTYPE { } }
    public partial class WeatherItem { public enum WEATHER { } }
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
    public partial class PR : M2MoverPr, NelM2Attacker, M2MagicCaster { public enum STATE { } }
    public partial class PRMain : PR { }
    public partial class NelM2DBase : M2DBase { }
    public partial class NAI { }
    public partial class NaTicket { }
    public partial class NDAT { }
    public partial class CityCasterAITD { }
    public partial class EnemyMeshDrawer : MeshDrawer { }
    public partial class EnemyAnimatorPxl { }
    public partial class PrAnimator { }
    public partial class PrNoelAnimator : PrAnimator { }
    public partial class COOK { }
    public partial class GF { }
    public partial class MTR { }
    public partial class SceneGame : MonoBehaviour { }
    public partial class NightController { }
    public partial class StoreManager { }
    public partial class M2LpSummon : M2LabelPoint { }
    public partial class EnemySummoner { }
    public partial class NelM2DEventListener { }
    public partial class UILogRow { }
    public partial class Stomach { }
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
namespace nel.smnp { public partial class SummonerPlayer { } public enum SmnEnemyKind { } }
namespace nel.mgm.dojo { }
