/* Stand-in for PixelLiner's (the game's sprite library) types: characters, poses, sequences, frames,
 * layers, images and the image atlas, held as plain data in memory. PxlImage.I is internal: the loader
 * reads it directly (a publicized reference in mod builds) and also finds it as a non-public field.
 * A character is read from a .pxls file of the stand-in's own plain layout: UTF-8 text, one record a
 * line, words split by spaces, blank lines and lines starting with # skipped:
 *   pxls <title>                   the first record
 *   atlas <PNG in base64>          the character's image
 *   image <id> <x> <y> <w> <h>     a piece of the atlas
 *   pose <title> <width> <height>
 *   sequence <aim 0-7> <loop_to>   of the last pose
 *   frame <name, or -> <crf60>     of the last sequence
 *   layer <image id> <x> <y>       of the last frame
 * loadPxls takes the file; each progressLoad reads one record and says whether more is to come, and
 * the load ends COMPLETE, or ERROR with load_error naming the line. */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Runtime.CompilerServices;
using UnityEngine;

[assembly: InternalsVisibleTo("CradleLoader")]

namespace PixelLiner
{
    public partial class PxlCharacter
    {
        public enum LOAD_PHASE { NONE = 0, ERROR = 64, COMPLETE = 128 }
        public string title;
        internal LOAD_PHASE load_phase;
        private PxlPose[] APose = new PxlPose[0];
        private readonly List<PxlImage> AImg = new List<PxlImage>();
        public PxlCharacter(string title, bool load = false) { this.title = title; }
        public bool errorOccured() => load_phase == LOAD_PHASE.ERROR;
        public bool isLoadCompleted() => load_phase == LOAD_PHASE.COMPLETE;
        public int countPoses() => APose.Length;
        public PxlPose getPose(int i) => i >= 0 && i < APose.Length ? APose[i] : null;
        public void assignImage(PxlImage Img) => AImg.Add(Img);
        public void createFromOther(PxlPose[] APose, Dictionary<PxlImage.PxlImageId, PxlImage> OImg)
        {
            this.APose = APose ?? new PxlPose[0];
            if (OImg != null) AImg.AddRange(OImg.Values);
        }

        public PxlsImgAtlas AtlasI;
        public string load_error;
        private string[] ALoadLine;
        private int load_line, load_line_first;
        private PxlPose LoadPose;
        private PxlSequence LoadSq;
        private PxlFrame LoadFrm;

        public void loadPxls(byte[] Adata)
        {
            ALoadLine = Encoding.UTF8.GetString(Adata).Split('\n');
            load_line = load_line_first = 0;
            load_phase = LOAD_PHASE.NONE;
        }

        public bool progressLoad()
        {
            if (ALoadLine == null) return false;
            try
            {
                while (load_line < ALoadLine.Length)
                {
                    string line = ALoadLine[load_line++].Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    readRecord(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                    return true;
                }
                if (APose.Length == 0) throw new FormatException("the file holds no pose");
                load_phase = LOAD_PHASE.COMPLETE;
            }
            catch (Exception e)
            {
                load_error = "line " + load_line + ": " + e.Message;
                load_phase = LOAD_PHASE.ERROR;
            }
            ALoadLine = null;
            return false;
        }

        private void readRecord(string[] A)
        {
            int I(int i) => int.Parse(A[i], CultureInfo.InvariantCulture);
            if (load_line_first == 0 && A[0] != "pxls") throw new FormatException("not a .pxls file");
            switch (A[0])
            {
                case "pxls": title = A[1]; load_line_first = load_line; break;
                case "atlas":
                    var Tx = new Texture2D(2, 2);
                    if (!ImageConversion.LoadImage(Tx, Convert.FromBase64String(A[1]))) throw new FormatException("the atlas is not a PNG image");
                    AtlasI = new PxlsImgAtlas(this) { Image = Tx, input_width = Tx.width, input_height = Tx.height };
                    break;
                case "image":
                    var Img = new PxlImage(this, new PxlImage.PxlImageId(I(1)));
                    Img.set_I(AtlasI ?? throw new FormatException("an image before the atlas"), new Rect(I(2), I(3), I(4), I(5)));
                    AImg.Add(Img);
                    break;
                case "pose":
                    Array.Resize(ref APose, APose.Length + 1);
                    APose[APose.Length - 1] = LoadPose = new PxlPose(this) { title = A[1], width = I(2), height = I(3) };
                    LoadSq = null;
                    LoadFrm = null;
                    break;
                case "sequence":
                    if (LoadPose == null) throw new FormatException("a sequence outside a pose");
                    LoadPose.ASq[I(1)] = LoadSq = new PxlSequence(LoadPose, I(1), null) { loop_to = I(2), width = LoadPose.width, height = LoadPose.height };
                    LoadFrm = null;
                    break;
                case "frame":
                    if (LoadSq == null) throw new FormatException("a frame outside a sequence");
                    var AFrm = new PxlFrame[LoadSq.Length + 1];
                    LoadSq.ListupFrames(AFrm);
                    AFrm[LoadSq.Length] = LoadFrm = new PxlFrame(LoadSq, null) { name = A[1] == "-" ? null : A[1], crf60 = I(2) };
                    LoadSq.replaceFrameArray(AFrm);
                    break;
                case "layer":
                    if (LoadFrm == null) throw new FormatException("a layer outside a frame");
                    PxlImage LImg = AImg.Find(m => m.idkey.id == I(1)) ?? throw new FormatException("no image " + A[1]);
                    Array.Resize(ref LoadFrm.ALay, LoadFrm.ALay.Length + 1);
                    LoadFrm.ALay[LoadFrm.ALay.Length - 1] = new PxlLayer(LoadFrm) { Img = LImg, x = I(2), y = I(3) };
                    break;
                default: throw new FormatException("unknown record '" + A[0] + "'");
            }
        }
    }

    public partial class PxlPose
    {
        public PxlCharacter pChar;
        public string title;
        public int width, height;
        public PxlSequence[] ASq = new PxlSequence[8];
        public PxlPose(PxlCharacter pChar) { this.pChar = pChar; }
        public PxlSequence getSequence(int aim) => aim >= 0 && aim < ASq.Length ? ASq[aim] : null;
        public bool isValidAim(int aim) => getSequence(aim) != null;
        public bool isFlipped(int aim) => false;
    }

    public partial class PxlSequence
    {
        public PxlPose pPose;
        public int aim, width, height, loop_to;
        private PxlFrame[] AFrm = new PxlFrame[0];
        public PxlSequence(PxlPose pPose, int aim, PxlSequence Src) { this.pPose = pPose; this.aim = aim; }
        public int countFrames() => AFrm.Length;
        public int Length => AFrm.Length;
        public PxlFrame getFrameByName(string name) => Array.Find(AFrm, f => f.name == name);
        public PxlFrame getFrame(int i) => i >= 0 && i < AFrm.Length ? AFrm[i] : null;
        public void ListupFrames(PxlFrame[] Into, int start = 0) => Array.Copy(AFrm, 0, Into, start, Math.Min(AFrm.Length, Into.Length - start));
        public void replaceFrameArray(PxlFrame[] A) => AFrm = A ?? new PxlFrame[0];
    }

    public partial class PxlFrame
    {
        public PxlSequence pSq;
        public string name;
        public int crf60 = 1;
        public PxlLayer[] ALay = new PxlLayer[0];
        public PxlFrame(PxlSequence pSq, PxlFrame Src) { this.pSq = pSq; }
        public PxlLayer getLayer(int i) => i >= 0 && i < ALay.Length ? ALay[i] : null;
    }

    public partial class PxlLayer
    {
        public PxlFrame pFrm;
        public string name;
        public int type;
        public float alpha = 100f, x, y, zmx = 1f, zmy = 1f, rotR;
        public PxlImage Img;
        public PxlLayer(PxlFrame pFrm) { this.pFrm = pFrm; }
    }

    public partial class PxlImage
    {
        public partial class PxlImageId { public readonly int id; public PxlImageId(int id) { this.id = id; } }
        private static int next_id;
        public PxlCharacter pChar;
        public PxlImageId idkey;
        public int type, width, height;
        public Rect RectIUv;
        public PxlsImgAtlas AtlasI;
        internal Texture I;
        public PxlImage(PxlCharacter pChar, PxlImageId id) { this.pChar = pChar; idkey = id ?? new PxlImageId(++next_id); }
        public void set_I(PxlsImgAtlas Atlas, Rect R)
        {
            AtlasI = Atlas; I = Atlas?.getImage();
            width = (int)R.width; height = (int)R.height;
            Texture T = I;
            RectIUv = T != null && T.width > 0 && T.height > 0 ? new Rect(R.x / T.width, R.y / T.height, R.width / T.width, R.height / T.height) : R;
        }
    }

    public partial class PxlsImgAtlasUv { public int x, y, width, height; }

    public partial class PxlsImgAtlas
    {
        public PxlCharacter pChar;
        public int input_width, input_height;
        public Texture Image;
        public PxlsImgAtlasUv[] Apos = new PxlsImgAtlasUv[0];
        public PxlsImgAtlas(PxlCharacter pChar) { this.pChar = pChar; }
        public Texture getImage() => Image;
    }
}

namespace PixelLiner.PixelLinerLib
{
    public partial class ByteArray
    {
        protected byte[] Abuf;
        public ulong position;
        public ByteArray(byte[] A = null) { Abuf = A ?? new byte[0]; }
        public byte readByte() => Abuf[position++];
        public uint readUInt() { uint v = 0; for (int i = 0; i < 4; i++) v = (v << 8) | readByte(); return v; }
    }
    public partial class ByteReader : ByteArray { public ByteReader(byte[] A = null) : base(A) { } }
}
