/* Stand-in for the game's XX UI types: the layout Designer with its rows and data records (DsnData*),
 * blocks (FillBlock, aBtn, LabeledInputField, ScrollBox), button containers and column rows. */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace XX
{
    public interface IDesignerBlock { }
    public class Designer : MonoBehaviour, IDesignerBlock { }
    public class DesignerRow { }
    public class DesignerRowMem { public class DsnMem { } }
    public class DsnData { }
    public class DsnDataP : DsnData { }
    public class DsnDataButton : DsnData { }
    public class DsnDataImg : DsnData { }
    public class DsnDataHr : DsnData { }
    public class DsnDataChecks : DsnDataButton { }
    public class FillBlock : MonoBehaviour, IDesignerBlock { }
    public class FillImageBlock : FillBlock { }
    public class aBtn : MonoBehaviour, IDesignerBlock { }
    public class aBtnMeter : aBtn { }
    public class BtnContainer<T> where T : aBtn { }
    public class BtnContainerRadio<T> : BtnContainer<T> where T : aBtn { }
    public class ObjCarrierCon { }
    public class ColumnRow : BtnContainerRadio<aBtn> { }
    public class ScrollBox : MonoBehaviour, IDesignerBlock { }
    public class LabeledInputField : MonoBehaviour, IDesignerBlock { }
    public static class CtSetter { }
    public static class ButtonSkinDesc { }
}
