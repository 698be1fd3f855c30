/* Stand-in for PixelLiner's (the game's sprite library) types: characters, poses, sequences, frames,
 * layers, images and the image atlas, held as plain data in memory. PxlImage.I is internal: the loader
 * reads it directly (a publicized reference in mod builds) and also finds it as a non-public field. */
using System;
using System.Collections.Generic;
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
