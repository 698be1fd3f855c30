/* Stand-in for the game's nel types (Assembly-CSharp): skeletons of the types, their kinds, bases and nested types. */
using UnityEngine;
using XX;
using m2d;

namespace nel
{
    public partial class UiCFG { public enum CATEG { } public enum STATE { } public delegate void FnCfgTabCreateAfter(Designer Tab, CATEG categ); }
    public partial class UiBoxDesignerFamily : MonoBehaviour { public enum MASKTYPE { FULL, CONTENT } }
    public partial class UiBoxDesigner : Designer { }
    public partial class UiBox : MonoBehaviour { }
    public partial class UiCFG { }
    public partial class CfgEntry { }
    public partial class CFGSP { }
    public partial class aBtnNel : aBtn { }
    public partial class ColumnRowNel : ColumnRow { }
    public partial class ButtonSkinNelUi { }
    public partial class M2MvColliderCreatorNoelCane { }
    public partial class UiGMCCfg : nel.gm.UiGMC { }
}
namespace nel.gm
{
    public enum CATEG { NONE = 0 }
    public partial class UiGameMenu : MonoBehaviour { }
    public partial class UiGMC { }
}
namespace nel.title { public partial class SceneTitleTemp : MonoBehaviour { public enum STATE { } } }
