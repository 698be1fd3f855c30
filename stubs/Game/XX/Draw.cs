/* Stand-in for the game's XX drawing types: MeshDrawer, MImage, C32 colour helper, fonts, text and
 * mesh renderer components, effects. They keep state and draw nothing. */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace XX
{
    public enum BLEND { NORMAL, ADD, SUB, MUL }
    public class MeshDrawer { }
    public class MeshDrawerInfo { }
    public class MImage { }
    public class MTIOneImage { }
    public class C32 { }
    public class MFont { }
    public class TextRenderer : MonoBehaviour { }
    public class MultiMeshRenderer : MonoBehaviour { }
    public class EffectItem { }
    public class ElecTraceDrawer { }
}
