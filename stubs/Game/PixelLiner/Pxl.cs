/* Stand-in for PixelLiner's (the game's sprite library) types: characters, poses, sequences, frames,
 * layers, images and the image atlas, held as plain data in memory. */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PixelLiner
{
    public class PxlCharacter { }
    public class PxlPose { }
    public class PxlSequence { }
    public class PxlFrame { }
    public class PxlLayer { }
    public class PxlImage { public struct PxlImageId { } }
    public class PxlsImgAtlas { }
}

namespace PixelLiner.PixelLinerLib
{
    public class ByteArray { }
    public class ByteReader : ByteArray { }
}
