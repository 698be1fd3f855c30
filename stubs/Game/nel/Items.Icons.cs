/* Stand-in for the game's item icon row (nel.MTR.AItemIcon) as its assets give it: one sequence whose frames each show an
 * icon cut from one 128x128 RGBA32 atlas, laid out from the top-left corner. Plain data. */
using PixelLiner;
using UnityEngine;

namespace nel
{
    public partial class MTR
    {
        static MTR() => AItemIcon = IconSheet.Sequence("item_icons", "itemrow", "itemrow_category.0", 16);
    }

    internal static class IconSheet
    {
        /// <summary>The first sequence of a pose whose one frame shows a size x size image at the corner of its own atlas.</summary>
        internal static PxlSequence Sequence(string title, string pose, string frame, int size)
        {
            PxlCharacter Pc = new PxlCharacter(title);
            PxlsImgAtlas Atlas = new PxlsImgAtlas(Pc) { input_width = 128, input_height = 128, Image = new Texture2D(128, 128, TextureFormat.RGBA32, false) };
            Atlas.Apos = new[] { new PxlsImgAtlasUv { x = 0, y = 0, width = size, height = size } };
            PxlPose Pose = new PxlPose(Pc) { title = pose };
            PxlSequence Sq = Pose.ASq[0] = new PxlSequence(Pose, 0, null);
            PxlFrame F = new PxlFrame(Sq, null) { name = frame };
            PxlImage Img = new PxlImage(Pc, null);
            Img.set_I(Atlas, new Rect(0f, 0f, size, size));
            Pc.assignImage(Img);
            F.ALay = new[] { new PxlLayer(F) { Img = Img } };
            Sq.replaceFrameArray(new[] { F });
            return Sq;
        }
    }
}
