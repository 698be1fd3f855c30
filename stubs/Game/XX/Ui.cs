/* Stand-in for the game's XX UI types: the layout Designer with its rows and data records (DsnData*),
 * blocks (FillBlock, aBtn, LabeledInputField, ScrollBox, CtSetter), button skins, button containers and
 * column rows. Blocks are kept in lists; nothing is drawn. A button's press (executeClick) runs its click functions. */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace XX
{
    public delegate bool FnBtnBindings(aBtn B);
    public delegate bool FnFldBindings(LabeledInputField F);

    public interface IDesignerBlock
    {
        Transform getTransform();
        void AddSelectableItems(List<aBtn> Into);
    }

    public partial class DsnData { public string name = ""; }
    public partial class DsnDataP : DsnData
    {
        public string text;
        public bool html, text_auto_wrap, text_auto_condense, do_not_error_unknown_tag;
        public ALIGN alignx = ALIGN.LEFT;
        public ALIGNY aligny = ALIGNY.TOP;
        public float swidth, sheight, size = 16f, lineSpacing = -1f, letterSpacing = -1f, radius, text_margin_x;
        public Color32 TxCol, Col, TxBorderCol;
        public MFont TargetFont;
        public DsnDataP(string text = "", bool html = false) { this.text = text; this.html = html; }
    }
    public partial class DsnDataButton : DsnData
    {
        public string title, skin = "normal", skin_title, click_snd;
        public float w, h;
        public FnBtnBindings fnClick, fnHover;
    }
    public partial class DsnDataChecks : DsnDataButton { public string[] keys; }
    public partial class DsnDataImg : DsnData
    {
        public float swidth, sheight, scale = 1f;
        public bool stencil_lessequal;
        public MImage MI;
        public Rect UvRect;
    }
    public partial class DsnDataHr : DsnData
    {
        public float swidth, line_height = 1f, margin_t, margin_b, dashed_oneline_lgt, draw_width_rate = 1f;
        public bool vertical;
        public Color32 Col;
    }
    public partial class DsnDataInput : DsnData
    {
        public string label, def;
        public float w, h, size = 16f, changed_delay_maxt;
    }

    public abstract partial class DesignerBlockBehaviour : MonoBehaviour, IDesignerBlock
    {
        public Transform getTransform() => transform;
        public virtual void AddSelectableItems(List<aBtn> Into) { }
    }

    public partial class DesignerRow
    {
        public Transform Trs;
        public float bounds_w_px, putted_w, putted_h;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DesignerRow Add(IDesignerBlock Blk, float swidth, float sheight)
        {
            Remember(Blk);
            putted_w += swidth; putted_h = Mathf.Max(putted_h, sheight);
            return this;
        }
        protected virtual void Remember(IDesignerBlock Blk) { }
    }

    public partial class DesignerRowMem : DesignerRow
    {
        public partial class DsnMem { public IDesignerBlock Blk; public bool active = true; public DsnMem(IDesignerBlock Blk) { this.Blk = Blk; } }
        public readonly List<DsnMem> ABlk = new List<DsnMem>();
        public int block_count => ABlk.Count;
        public DsnMem getBlockMemory(IDesignerBlock Blk) => ABlk.Find(m => m.Blk == Blk);
        public DsnMem getBlockMemoryByIndex(int i) => i >= 0 && i < ABlk.Count ? ABlk[i] : null;
        public bool has_content => ABlk.Count > 0;
        public void Clear() { ABlk.Clear(); putted_w = putted_h = 0f; }
        protected override void Remember(IDesignerBlock Blk) => ABlk.Add(new DsnMem(Blk));
    }

    public partial class Designer : DesignerBlockBehaviour
    {
        public ScrollBox AttachScroll;
        public float swidth_px, sheight_px, margin_in_lr, margin_in_tb, item_margin_x_px, item_margin_y_px, maxh_pixel, alpha = 1f;
        public ALIGN alignx = ALIGN.CENTER;
        public Color32 bgcol;
        public float scrolling_margin_in_lr, scrolling_margin_in_tb;
        public int stencil_ref = -1, selectable_loop;
        public float inh;
        public bool use_scroll, row_remake_flag, use_button_connection;
        public DesignerRowMem Row = new DesignerRowMem();
        public Designer CurTab, TabParentDesigner;
        public BtnContainer<aBtn> BCon = new BtnContainer<aBtn>();
        private bool active, initted;
        public float use_w => swidth_px - margin_in_lr * 2f;
        public float h => sheight_px;
        public Designer CurrentAttachTarget => CurTab ?? this;
        public Designer Smallest() { swidth_px = sheight_px = 0f; return this; }
        public Designer WH(float w, float h) { swidth_px = w; sheight_px = h; return this; }
        public Designer init() { initted = true; return this; }
        public void checkInit() { if (!initted) init(); }
        public Designer activate() { active = true; return this; }
        public Designer deactivate() { active = false; return this; }
        public bool isActive() => active;
        public void hide() => active = false;
        public Designer Clear()
        {
            foreach (DesignerRowMem.DsnMem m in Row.ABlk) if (m.Blk is Component C && C != null) Destroy(C.gameObject);
            Row.Clear(); BCon.ABtn.Clear(); CurTab = null;
            return this;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void bind() { foreach (aBtn b in BCon.ABtn) b.bind(); }
        public Designer Br() => this;
        public DesignerRowMem getRowManager() => Row;
        public void rowRemakeCheck(bool force = false) => row_remake_flag = false;
        public void fineNaviConnection() { }
        public void ConnectVertical(IDesignerBlock Other, bool a = true, bool b = true, bool c = true) { }
        public bool isContainElement(IDesignerBlock Blk) => Blk != null && (Row.getBlockMemory(Blk) != null || (CurTab != null && CurTab.isContainElement(Blk)));
        protected T Put<T>(T Blk, float w, float h) where T : IDesignerBlock
        {
            CurrentAttachTarget.Row.Add(Blk, w, h);
            return Blk;
        }
        private T Make<T>(string name) where T : Component
        {
            GameObject g = new GameObject(name ?? "");
            g.transform.SetParent(transform, false);
            return g.AddComponent<T>();
        }
        public FillBlock addP(DsnDataP D, bool in_new_row = false)
        {
            FillBlock B = Make<FillBlock>(D.name);
            B.text_content = D.text; B.TxCol = D.TxCol; B.lineSpacing = D.lineSpacing;
            return Put(B, D.swidth, D.sheight);
        }
        public FillImageBlock addImg(DsnDataImg D, bool in_new_row = false)
        {
            FillImageBlock B = Make<FillImageBlock>(D.name);
            B.MI = D.MI;
            return Put(B, D.swidth, D.sheight);
        }
        public FillBlock addHr(DsnDataHr D) => Put(Make<FillBlock>(D.name), D.swidth, D.line_height + D.margin_t + D.margin_b);
        public aBtn addButton(DsnDataButton D) => addButtonT<aBtn>(D);
        public T addButtonT<T>(DsnDataButton D) where T : aBtn
        {
            T B = Make<T>(D.name);
            B.title = D.title ?? D.name; B.skin_title = D.skin_title ?? B.title;
            if (D.fnClick != null) B.addClickFn(D.fnClick);
            if (D.fnHover != null) B.addHoverFn(D.fnHover);
            CurrentAttachTarget.BCon.Add(B);
            return Put(B, D.w, D.h);
        }
        public LabeledInputField addInput(DsnDataInput D)
        {
            LabeledInputField F = Make<LabeledInputField>(D.name);
            F.text = D.def ?? "";
            return Put(F, D.w, D.h);
        }
        public Designer addTab(string name, float w, float h, float inner_w, float inner_h, bool scroll = false)
        {
            Designer D = Make<Designer>(name);
            D.WH(w, h); D.TabParentDesigner = this; D.use_scroll = scroll;
            Put(D, w, h);
            CurTab = D;
            return D;
        }
        public Designer endTab(bool do_br = true) { CurTab = null; if (do_br) Br(); return this; }
        public aBtn getBtn(string title) => BCon.ABtn.Find(b => b.title == title);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public aBtn getBtn(int index) => BCon.Get(index);
        public override void AddSelectableItems(List<aBtn> Into) => Into.AddRange(BCon.ABtn);
    }

    public partial class FillBlock : DesignerBlockBehaviour
    {
        public TextRenderer Tm;
        public float margin_y, lineSpacing = -1f;
        public Color32 TxCol;
        public string text_content;
        public FillBlock Txt(string s) { text_content = s; if (Tm != null) Tm.Txt(s); return this; }
    }
    public partial class FillImageBlock : FillBlock { public MImage MI; }

    public partial class ButtonSkin
    {
        public aBtn B;
        public string title;
        public virtual Vector3 getLocalPosFromContainer() => B != null ? B.transform.localPosition : Vector3.zero;
    }

    public partial class aBtn : DesignerBlockBehaviour
    {
        public static aBtn PreSelected;
        public string title, skin_title;
        public bool locked_click, destructed, hidden;
        private bool checked_;
        public int carr_index = -1;
        public ButtonSkin Skin;
        private bool locked;
        private readonly List<FnBtnBindings> AFnClick = new List<FnBtnBindings>(), AFnHover = new List<FnBtnBindings>();
        public readonly aBtn[] ANavi = new aBtn[4];
        public bool isLocked() => locked;
        public aBtn SetLocked(bool f, bool fine = true, bool force = false) { locked = f; return this; }
        public aBtn SetChecked(bool f, bool fine = true) { checked_ = f; return this; }
        public bool isChecked() => checked_;
        public aBtn setSkinTitle(string t) { skin_title = t; if (Skin != null) Skin.title = t; return this; }
        public void addClickFn(FnBtnBindings Fn) => AFnClick.Add(Fn);
        public void addHoverFn(FnBtnBindings Fn) => AFnHover.Add(Fn);
        public void executeHover() { foreach (FnBtnBindings f in AFnHover.ToArray()) f(this); }
        /// <summary>The game's press (submit on the button): its click functions run, unless it is locked without locked_click.</summary>
        public bool executeClick()
        {
            if (locked && !locked_click) return false;
            foreach (FnBtnBindings f in AFnClick.ToArray()) f(this);
            return true;
        }
        public aBtn Select(bool force = false) { PreSelected = this; executeHover(); return this; }
        public void hide() => hidden = true;
        public void bind() => hidden = false;
        public aBtn setNaviAim(int aim, aBtn Dest, bool both = false, bool force = true) { if (aim >= 0 && aim < 4) ANavi[aim] = Dest; return this; }
        public aBtn setNaviR(aBtn Dest, bool both = false, bool force = true) => setNaviAim((int)AIM.R, Dest, both, force);
        public aBtn setNaviL(aBtn Dest, bool both = false, bool force = true) => setNaviAim((int)AIM.L, Dest, both, force);
        public aBtn setNaviT(aBtn Dest, bool both = false, bool force = true) => setNaviAim((int)AIM.T, Dest, both, force);
        public aBtn setNaviB(aBtn Dest, bool both = false, bool force = true) => setNaviAim((int)AIM.B, Dest, both, force);
        public override void AddSelectableItems(List<aBtn> Into) => Into.Add(this);
    }

    public partial class CtSetter : DesignerBlockBehaviour
    {
        public static CtSetter Focused;
        public static bool hasFocus() => Focused != null;
        public void fineAlpha() { }
    }

    public partial class aBtnMeter : aBtn
    {
        public delegate bool FnMeterBindings(aBtnMeter B, float pre_value, float cur_value);
        public CtSetter Setter;
        private float value;
        private readonly List<FnMeterBindings> AFn = new List<FnMeterBindings>();
        public CtSetter getCtSetter() => Setter;
        public float getValue() => value;
        public void setValue(float v, bool call_fn = true)
        {
            float pre = value; value = v;
            if (call_fn) foreach (FnMeterBindings f in AFn.ToArray()) f(this, pre, v);
        }
        public void addChangedFn(FnMeterBindings Fn) => AFn.Add(Fn);
    }

    public partial class ObjCarrierCon
    {
        public int carr_len = -1, set_clmn;
        public float conbase_x, conbase_y, bounds_w, bounds_h, intv_x, intv_y;
    }

    public partial class BtnContainer<T> : IDesignerBlock where T : aBtn
    {
        public readonly List<T> ABtn = new List<T>();
        public Transform Trs;
        public Transform getTransform() => Trs;
        public void AddSelectableItems(List<aBtn> Into) { foreach (T B in ABtn) Into.Add(B); }
        public ObjCarrierCon Carr;
        public int carr_fix_length = -1;
        public int Length => ABtn.Count;
        public T Get(int i) => i >= 0 && i < ABtn.Count ? ABtn[i] : null;
        public T Add(T B) { B.carr_index = ABtn.Count; ABtn.Add(B); return B; }
    }

    public partial class BtnContainerRadio<T> : BtnContainer<T> where T : aBtn
    {
        public delegate bool FnRadioBindings(BtnContainerRadio<T> BCon, int pre_value, int cur_value);
        private int value = -1;
        private readonly List<FnRadioBindings> AFn = new List<FnRadioBindings>();
        public int getValue() => value;
        public void setValue(int v, bool call_fn = true)
        {
            int pre = value; value = v;
            for (int i = 0; i < ABtn.Count; i++) ABtn[i].SetChecked(i == v);
            if (call_fn) foreach (FnRadioBindings f in AFn.ToArray()) f(this, pre, v);
        }
        public void addChangedFn(FnRadioBindings Fn) => AFn.Add(Fn);
    }

    public partial class ObjCarrierConBlockBtnContainer<T> : IDesignerBlock where T : aBtn
    {
        public BtnContainer<T> BCon;
        public ObjCarrierConBlockBtnContainer(BtnContainer<T> BCon) { this.BCon = BCon; }
        public Transform getTransform() => BCon?.getTransform();
        public void AddSelectableItems(List<aBtn> Into) => BCon?.AddSelectableItems(Into);
    }

    public partial class ScrollAppendBtnContainer<T> : IDesignerBlock where T : aBtn
    {
        public BtnContainer<T> BCon;
        public ScrollAppendBtnContainer(BtnContainer<T> BCon) { this.BCon = BCon; }
        public Transform getTransform() => BCon?.getTransform();
        public void AddSelectableItems(List<aBtn> Into) => BCon?.AddSelectableItems(Into);
    }

    public partial class ColumnRow : BtnContainerRadio<aBtn>
    {
        public bool lr_input = true;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool fnSlided(ref int move)
        {
            if (Length == 0) return false;
            setValue(Mathf.Clamp(getValue() + move, 0, Length - 1));
            return true;
        }
    }

    public partial class ScrollBox : DesignerBlockBehaviour
    {
        public GameObject GobView;
        public float moveable_x, moveable_y, scroll_x, scroll_y, view_w, view_h;
    }

    public partial class LabeledInputField : DesignerBlockBehaviour
    {
        public static LabeledInputField CurFocused;
        public static float focus_exist_t;
        public static bool focus_exist => CurFocused != null || focus_exist_t > 0f;
        public string text = "";
        private readonly List<FnFldBindings> AFn = new List<FnFldBindings>();
        public LabeledInputField setValue(string v, bool call_fn = true, bool delay = false)
        {
            text = v ?? "";
            if (call_fn) foreach (FnFldBindings f in AFn.ToArray()) f(this);
            return this;
        }
        public void addChangedDelayFn(FnFldBindings Fn) => AFn.Add(Fn);
    }

    public static partial class ButtonSkinDesc
    {
        public static string desc_text;
        public static void showDescBlockInner(object Target, string text, int lines, bool a, bool b, float x, float y) => desc_text = text;
    }
}
