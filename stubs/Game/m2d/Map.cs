/* Stand-in for the game's m2d map types: the map base M2DBase (maps by key, current map), maps (Map2d)
 * holding movers, label points and an event container, layers, label points, chip images and their
 * atlas, drawing binders. Plain data; open/close switch modes, a map change carries the player over,
 * nothing is rendered. */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using XX;
using PixelLiner;

namespace m2d
{
    public enum MAPMODE { NORMAL, DESTRUCTED }

    public partial class M2DBase : MonoBehaviour
    {
        public static M2DBase Instance;
        public Map2d curMap;
        public float map_dark_area_level;
        public bool transferring_game_stopping;
        public M2ImageContainer IMGS;
        private readonly NDic<Map2d> OMap = new NDic<Map2d>();
        public M2DBase() { Instance = this; IMGS = new M2ImageContainer(this); }
        public NDic<Map2d> getMapObject() => OMap;
        internal void runFrame()
        {
            if (curMap == null || curMap.closed) return;
            curMap.mvRunPre();
            curMap.runRunners(1f);
        }
        public Map2d changeMap(Map2d M)
        {
            if (M == null || M == curMap) return null;
            Map2d Pre = curMap;
            M2MoverPr Pr = Pre?.Pr;
            if (Pre != null) { mapClosing(Pre); Pre.close(); Pre.removeMover(Pr); Pre.Pr = null; }
            curMap = M; M.M2D = this;
            M.open(null, MAPMODE.NORMAL, null);
            if (Pr != null) M.assignCenterPlayer(Pr);
            mapOpened(M);
            return M;
        }
        public M2PxlAnimatorRT createBasicPxlAnimatorForRenderTicket(M2Mover Mv, string pchr_name, string pose, bool flip, DRAW_ORDER order) => new M2PxlAnimatorRT { Mv = Mv, pose_title = pose };
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PxlCharacter loadMaterialPxl(string name, string path, ref PxlCharacter PcOut, ref MTIOneImage MtiOut, bool a = false, bool b = false, bool c = false)
        {
            PcOut ??= new PxlCharacter(name);
            return PcOut;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CsvReader readMapBody(Map2d M) => null;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string readMapEventContent(string key) => null;
    }

    public partial class M2SubMap { public Map2d Mp; }

    public partial class Map2d
    {
        public string key;
        public M2DBase M2D;
        public MAPMODE mode = MAPMODE.DESTRUCTED;
        public bool prepared, point_prepared, need_init_action, need_reentry_flag;
        public float CLEN = 28f;
        public M2MoverPr Pr;
        public M2EventContainer EVC;
        public M2Dungeon Dgn = new M2Dungeon();
        public byte[] Abody;
        private readonly List<M2Mover> AMv = new List<M2Mover>();
        private readonly List<M2LabelPoint> ALp = new List<M2LabelPoint>();
        private readonly List<IRunAndDestroy> ARunner = new List<IRunAndDestroy>();
        public Map2d(M2DBase M2D, string key) { this.M2D = M2D; this.key = key; if (M2D != null && key != null) M2D.getMapObject()[key] = this; }
        public M2MoverPr pr => Pr;
        public float rCLENB => 1f / CLEN;
        public bool closed => mode == MAPMODE.DESTRUCTED;
        public int count_movers => AMv.Count;
        public M2Mover getMv(int i) => i >= 0 && i < AMv.Count ? AMv[i] : null;
        public M2Mover[] getVectorMover() => AMv.ToArray();
        public M2Mover assignMover(M2Mover Mv, bool appear = true)
        {
            if (Mv == null || AMv.Contains(Mv)) return Mv;
            AMv.Add(Mv); Mv.Mp = this;
            if (appear) Mv.appear(this);
            return Mv;
        }
        public void removeMover(M2Mover Mv) => AMv.Remove(Mv);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void assignCenterPlayer(M2MoverPr Pr) { this.Pr = Pr; assignMover(Pr, false); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void mvRunPre() { foreach (M2Mover Mv in AMv.ToArray()) if (!Mv.destructed) Mv.runPre(); }
        public void addRunnerObject(IRunAndDestroy R, bool first = false) { if (first) ARunner.Insert(0, R); else ARunner.Add(R); }
        public void remRunnerObject(IRunAndDestroy R) => ARunner.Remove(R);
        public void runRunners(float fcnt) { foreach (IRunAndDestroy R in ARunner.ToArray()) if (!R.run(fcnt)) { ARunner.Remove(R); R.destruct(); } }
        public M2LabelPoint addPoint(M2LabelPoint Lp) { ALp.Add(Lp); Lp.Mp = this; return Lp; }
        public M2LabelPoint getPoint(string key, bool no_error = false) => ALp.Find(l => l.key == key);
        public M2LabelPoint getLabelPoint(string key) => getPoint(key, true);
        public M2EventContainer getEventContainer() => EVC ??= new M2EventContainer(this);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void open(GameObject Gob, MAPMODE _mode, M2SubMap SubMap)
        {
            mode = _mode == MAPMODE.DESTRUCTED ? MAPMODE.NORMAL : _mode;
            prepareContent();
            prepared = point_prepared = true;
            foreach (M2LabelPoint Lp in ALp.ToArray()) Lp.initAction(true);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void close()
        {
            foreach (M2LabelPoint Lp in ALp.ToArray()) Lp.closeAction(true);
            mode = MAPMODE.DESTRUCTED;
        }
        public void prepareBodyByteArray(byte[] body) { Abody = body; prepared = true; readBody(body); }
        public float map2ux(float x) => x * CLEN;
        public float map2uy(float y) => -y * CLEN;
        public float ux2effectScreenx(float ux) => ux;
        public float uy2effectScreeny(float uy) => uy;
        public bool isinCamera(float x, float y, float w, float h, float margin_px = 0f) => !closed;
    }

    public partial class M2Dungeon
    {
        public Material getWithLightTextureMaterial(MImage Img, object a = null, int b = -1) => new Material((Shader)null) { mainTexture = Img?.Tx };
    }

    public partial class M2MapLayer { public Map2d Mp; public string name; public M2MapLayer(Map2d Mp, string name = "") { this.Mp = Mp; this.name = name; } }

    public partial class M2LabelPoint
    {
        public delegate M2LabelPoint FnCreateLp(string cmd, M2MapLayer lay);
        public string key, unique_key;
        public int index;
        public M2MapLayer Lay;
        public Map2d Mp;
        public float x, y, w, h;
        public NDic<string[]> Meta;
        public M2LabelPoint() { }
        public M2LabelPoint(string key, int index, M2MapLayer Lay) { this.key = unique_key = key; this.index = index; this.Lay = Lay; Mp = Lay?.Mp; }
        public float right => x + w;
        public float bottom => y + h;
        public float mapfocx => (x + w * 0.5f) / CLEN;
        public float mapfocy => (y + h * 0.5f) / CLEN;
        public float CLEN => Mp?.CLEN ?? 1f;
        public float mapx => x / CLEN;
        public float mapy => y / CLEN;
        public float mapw => w / CLEN;
        public float maph => h / CLEN;
        public virtual void initAction(bool normal_map) { }
        public virtual void closeAction(bool when_map_close) { }
    }

    public partial class M2LabelPointEffect : M2LabelPoint
    {
        public bool set_effect_on_initaction, active;
        public M2LabelPointEffect(string key, int index, M2MapLayer Lay) : base(key, index, Lay) { }
        public virtual void activate() => active = true;
        public virtual void deactivate() => active = false;
        public virtual bool fnDrawOnEffect(EffectItem Ef, M2DrawBinder Ed) => false;
        public EffectItem setEffect() => new EffectItem();
    }

    public partial class M2EventContainer
    {
        public Map2d Mp;
        private readonly List<M2EventItem> AEv = new List<M2EventItem>();
        public M2EventContainer(Map2d Mp) { this.Mp = Mp; }
        public M2EventItem Get(string key, bool no_make = true, bool no_error = false) => AEv.Find(e => e.key == key);
        public T CreateAndAssignT<T>(string key, bool a = false) where T : M2EventItem, new()
        {
            T Ev = new T { key = key };
            AEv.Add(Ev); Mp?.assignMover(Ev);
            return Ev;
        }
        public void remove(M2EventItem Ev) => AEv.Remove(Ev);
    }

    public static partial class M2EventCommand { public static M2EventItem Ev0; }

    public partial class M2DrawBinder { public bool isinCamera(float x, float y, float marginx, float marginy) => true; }

    public partial class M2ImageContainer
    {
        public M2DBase M2D;
        public M2ImageAtlas Atlas;
        private readonly List<M2ChipImage> AImg = new List<M2ChipImage>();
        public M2ImageContainer(M2DBase M2D) { this.M2D = M2D; Atlas = new M2ImageAtlas(M2D); }
        public object getCImgMeta(ushort id) => null;
        public M2ChipImage assignNewImage(M2ChipImage Img, bool a = false) { AImg.Add(Img); return Img; }
        public void FixId(M2ChipImage Img, bool a = false, bool b = false) { }
    }

    public partial class M2ImageAtlas
    {
        public partial class AtlasPxcEntry
        {
            public PxlCharacter Pc; public string dir, key; public MImage MI; public object Src;
            public AtlasPxcEntry(PxlCharacter Pc, string dir, string key, MImage MI, object Src) { this.Pc = Pc; this.dir = dir; this.key = key; this.MI = MI; this.Src = Src; }
        }
        public M2DBase M2D;
        public readonly List<AtlasPxcEntry> APxcEntry = new List<AtlasPxcEntry>();
        public M2ImageAtlas(M2DBase M2D) { this.M2D = M2D; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void prepareChipImageDirectory(string dirname, bool force = false) { }
    }

    public partial class M2ChipImage
    {
        public M2ImageContainer IMGS;
        public string dirname, title;
        public uint chip_id;
        public int iwidth, iheight, horizony, mesh_type, clms, rows;
        public byte[] Aconfig;
        public object Meta;
        public M2ChipImage(M2ImageContainer IMGS, string dirname, string title) { this.IMGS = IMGS; this.dirname = dirname; this.title = title; }
        public void setMeta(object Meta) => this.Meta = Meta;
        public void fineWH() { clms = Math.Max(1, iwidth / 28); rows = Math.Max(1, iheight / 28); }
        public void refineConfig() { }
    }

    public partial class M2RebagachaAnnounce
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void initG() { }
    }
}
