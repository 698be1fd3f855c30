/* Stand-in for the game's m2d map types: the map base M2DBase, maps (Map2d) holding movers and label
 * points, layers, image atlases, event containers and drawing binders. Plain data. */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using XX;
using PixelLiner;

namespace m2d
{
    public enum MAPMODE { NORMAL, DESTRUCTED }
    public class M2DBase : MonoBehaviour { }
    public class Map2d { }
    public class M2SubMap { }
    public class M2MapLayer { }
    public class M2LabelPoint { }
    public class M2LabelPointEffect : M2LabelPoint { }
    public class M2EventContainer { }
    public class M2DrawBinder { }
    public class M2ImageContainer { }
    public class M2ImageAtlas { public class AtlasPxcEntry { } }
    public class M2ChipImage { }
    public class M2RebagachaAnnounce { }
}
