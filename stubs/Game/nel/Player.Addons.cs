/* Stand-in for what the game's bomb drawing and skill saving leave behind (nel): the stroke colour a bomb was last drawn
 * with, and ByteArray's write of a 4-byte number (the skill box writes each selected skill's id). Plain state. */
using System;

namespace nel
{
    public partial class MgItemBomb
    {
        public uint drawn_stroke_add0;
    }
}

namespace PixelLiner.PixelLinerLib
{
    public partial class ByteArray
    {
        public void writeUInt(uint v)
        {
            Array.Resize(ref Abuf, Abuf.Length + 4);
            for (int i = 0; i < 4; i++) Abuf[Abuf.Length - 4 + i] = (byte)(v >> (24 - 8 * i));
        }
    }
}
