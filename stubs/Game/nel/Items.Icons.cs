/* Stand-in for the game's item icon row (nel.MTR.AItemIcon) as its assets give it: one sequence whose frames each show an
 * icon cut from one 128x128 RGBA32 atlas, laid out from the top-left corner. Plain data. */
using PixelLiner;
using UnityEngine;

namespace nel
{
    public partial class MTR
    {
        static MTR()
        {
            PxlCharacter Pc = new PxlCharacter("item_icons");
            PxlsImgAtlas Atlas = new PxlsImgAtlas(Pc) { input_width = 128, input_height = 128, Image = new Texture2D(128, 128, TextureFormat.RGBA32, false) };
            Atlas.Apos = new[] { new PxlsImgAtlasUv { x = 0, y = 0, width = 16, height = 16 } };
            PxlPose Pose = new PxlPose(Pc) { title = "itemrow" };
            PxlSequence Sq = new PxlSequence(Pose, 0, null);
            PxlFrame F = new PxlFrame(Sq, null) { name = "itemrow_category.0" };
            PxlImage Img = new PxlImage(Pc, null);
            Img.set_I(Atlas, new Rect(0f, 0f, 16f, 16f));
            Pc.assignImage(Img);
            F.ALay = new[] { new PxlLayer(F) { Img = Img } };
            Sq.replaceFrameArray(new[] { F });
            AItemIcon = Sq;
        }
    }
}
