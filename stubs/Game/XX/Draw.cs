/* Stand-in for the game's XX drawing types: MeshDrawer (vertex/triangle counts, the vertices' positions, uvs and
 * colours, which updateForMeshRenderer writes into the mesh it was made with; a copied drawer's colours are
 * multiplied by Col), C32 colour helper, MImage, fonts, text and mesh renderer components, effect items (with
 * the meshes they gave), the electric trace drawer. They keep state and draw nothing. */
using System;
using System.Collections.Generic;
using PixelLiner;
using UnityEngine;

namespace XX
{
    public enum BLEND { NORMAL, ADD, SUB }

    public partial class C32
    {
        public byte r, g, b, a = 255;
        public static Color32 d2c(uint argb) => new Color32((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb, (byte)(argb >> 24));
        public C32 Set(float r, float g, float b, float a) { this.r = (byte)Mathf.Clamp(r, 0f, 255f); this.g = (byte)Mathf.Clamp(g, 0f, 255f); this.b = (byte)Mathf.Clamp(b, 0f, 255f); this.a = (byte)Mathf.Clamp(a, 0f, 255f); return this; }
        public C32 Set(uint argb) { Color32 c = d2c(argb); r = c.r; g = c.g; b = c.b; a = c.a; return this; }
        public C32 mulA(float k) { a = (byte)Mathf.Clamp(a * k, 0f, 255f); return this; }
        public C32 setA(float v) { a = (byte)Mathf.Clamp(v, 0f, 255f); return this; }
        public Color32 C => new Color32(r, g, b, a);
        public uint rgba => ((uint)a << 24) | ((uint)r << 16) | ((uint)g << 8) | b;
    }

    public partial class MeshDrawerInfo
    {
        public string name; public bool use_stencil; public BLEND blend; public Material Mtr; public int layer;
        public MeshDrawerInfo(string name, bool use_stencil, BLEND blend, Material Mtr, int layer) { this.name = name; this.use_stencil = use_stencil; this.blend = blend; this.Mtr = Mtr; this.layer = layer; }
    }

    public partial class MeshDrawer
    {
        public Color32 Col = new Color32(255, 255, 255, 255);
        public C32 ColGrd = new C32();
        public float base_x, base_y, base_z;
        public bool draw_gl_only;
        public Material Mtr;
        private int vertices, tris;
        private readonly Mesh Ms;
        private readonly List<Vector3> APos = new List<Vector3>();
        private readonly List<Vector2> AUv = new List<Vector2>();
        private readonly List<Color32> ACol = new List<Color32>();
        public MeshDrawer(Mesh Ms = null, int vertex_max = 4, int tri_max = 6) { this.Ms = Ms; }
        public bool exist_content => vertices > 0;
        public int getVertexMax() => vertices;
        public int getTriMax() => tris;
        public MeshDrawer clear(bool clear_color = true) { vertices = tris = 0; APos.Clear(); AUv.Clear(); ACol.Clear(); return this; }
        public MeshDrawer Identity() => this;
        public MeshDrawer Pos(float x, float y, C32 C = null) => PosUv(x, y, 0f, 0f, C);
        public MeshDrawer PosUv(float x, float y, float u, float v, C32 C = null)
        {
            vertices++; APos.Add(new Vector3(x, y, base_z)); AUv.Add(new Vector2(u, v)); ACol.Add(C != null ? C.C : Col);
            return this;
        }
        public MeshDrawer Tri(int a, int b, int c, bool fix_index = false, bool no_reverse = false) { tris += 3; return this; }
        public MeshDrawer RotaTempMeshDrawer(float x, float y, float sx, float sy, float rot, MeshDrawer Src, bool a, bool b, int v0, int v1, int t0, int t1)
        {
            if (Src == null) return this;
            float cos = Mathf.Cos(rot), sin = Mathf.Sin(rot);
            Color32 K = Col;
            for (int i = 0; i < Src.APos.Count; i++)
            {
                Vector3 P = Src.APos[i]; Color32 C = Src.ACol[i];
                Col = new Color32((byte)(C.r * K.r / 255), (byte)(C.g * K.g / 255), (byte)(C.b * K.b / 255), (byte)(C.a * K.a / 255));
                PosUv(x + (P.x * cos - P.y * sin) * sx, y + (P.x * sin + P.y * cos) * sy, Src.AUv[i].x, Src.AUv[i].y);
            }
            Col = K; tris += Src.tris;
            return this;
        }
        public MeshDrawer RotaPF(float x, float y, float sx, float sy, float rot, PxlFrame F, bool flip = false, bool a = false, bool b = false, uint mask = uint.MaxValue)
        {
            if (F != null) { vertices += 4 * F.ALay.Length; tris += 6 * F.ALay.Length; }
            return this;
        }
        public void setMaterial(Material M, bool b = false) => Mtr = M;
        public void updateForMeshRenderer(bool b = false)
        {
            if (Ms != null) { Ms.vertices = APos.ToArray(); Ms.uv = AUv.ToArray(); Ms.colors32 = ACol.ToArray(); }
        }
        public void destruct() => clear();
    }

    public partial class MImage
    {
        public Texture Tx;
        public MImage(Texture Tx) { this.Tx = Tx; }
        public int width => Tx != null ? Tx.width : 0;
        public int height => Tx != null ? Tx.height : 0;
    }

    public partial class MTIOneImage { }

    public partial class MFont { }

    public partial class TextRenderer : MonoBehaviour
    {
        public string text_content;
        public bool use_valotile;
        public float alpha = 1f, sheight_px, size = 16f;
        public Color32 TextColor;
        public TextRenderer Txt(string s) { text_content = s; return this; }
        public TextRenderer Alpha(float a) { alpha = a; return this; }
        public void Redraw(bool force = false) { }
        public MeshRenderer getMeshRenderer() => gameObject.GetComponent<MeshRenderer>() ?? gameObject.AddComponent<MeshRenderer>();
    }

    public partial class MultiMeshRenderer : MonoBehaviour
    {
        public bool use_valotile, valotile_enabled;
        public float base_z;
        private readonly Dictionary<MeshDrawer, GameObject> Gobs = new Dictionary<MeshDrawer, GameObject>();
        public void BaseZ(float z) => base_z = z;
        public MeshDrawer Make(Material M)
        {
            Mesh Ms = new Mesh(); MeshDrawer Md = new MeshDrawer(Ms); Md.setMaterial(M);
            GameObject g = new GameObject("mesh" + Gobs.Count); g.transform.SetParent(transform, false);
            g.AddComponent<MeshFilter>().sharedMesh = Ms;
            Gobs[Md] = g;
            return Md;
        }
        public GameObject GetGob(MeshDrawer Md) => Md != null && Gobs.TryGetValue(Md, out GameObject g) ? g : null;
        public void DestroyOne(MeshDrawer Md) { if (Md != null && Gobs.TryGetValue(Md, out GameObject g)) { Gobs.Remove(Md); UnityEngine.Object.Destroy(g); } }
    }

    public partial class EffectItem
    {
        public float x, y, af;
        public EffectHandler EF = new EffectHandler();
        public readonly List<MeshDrawer> AMesh = new List<MeshDrawer>();
        public MeshDrawer GetMesh(string name, Material M, bool bottom = false) { MeshDrawer Md = new MeshDrawer(); Md.setMaterial(M); AMesh.Add(Md); return Md; }
    }

    public partial class EffectHandler
    {
        private readonly Dictionary<string, MeshDrawer> O = new Dictionary<string, MeshDrawer>();
        public MeshDrawer MeshInit(MeshDrawerInfo Info, float x, float y, out bool fresh)
        {
            string k = Info.name + "/" + Info.blend;
            fresh = !O.TryGetValue(k, out MeshDrawer Md);
            if (fresh) O[k] = Md = new MeshDrawer();
            return Md;
        }
    }

    public partial class ElecTraceDrawer
    {
        public bool need_fine_pos = true;
        public uint out_color, out_end_color, inner_center, inner_edge, inner_end;
        public float ball_min, ball_max;
        public readonly List<Vector2> APos = new List<Vector2>();
        public ElecTraceDrawer OutColor(uint c) { out_color = c; return this; }
        public ElecTraceDrawer OutEndColor(uint c) { out_end_color = c; return this; }
        public ElecTraceDrawer InnerColor(uint center, uint edge) { inner_center = center; inner_edge = edge; return this; }
        public ElecTraceDrawer InnerEndColor(uint c) { inner_end = c; return this; }
        public ElecTraceDrawer BallRadius(float min, float max) { ball_min = min; ball_max = max; return this; }
        public ElecTraceDrawer Add(float x, float y) { APos.Add(new Vector2(x, y)); need_fine_pos = false; return this; }
        public void draw(MeshDrawer Md, MeshDrawer MdSub, float fcnt) { }
    }
}
