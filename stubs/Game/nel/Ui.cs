/* Stand-in for the game's nel UI types: box designers (UiBox, UiBoxDesigner, UiBoxDesignerFamily), the config screen (UiCFG,
 * CfgEntry, CFGSP, CFG), nel buttons and rows (aBtnNel, ColumnRowNel, ButtonSkinNelUi), the game menu (nel.gm UiGameMenu,
 * UiGMC, CATEG; UiGMCCfg) and the cane collider image holder. Plain state. */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using XX;
using PixelLiner;
using PixelLiner.PixelLinerLib;
using nel.gm;

namespace nel
{
    public partial class UiBox : MonoBehaviour
    {
        /// <summary>
        /// UiBoxDesignerFamily.Create builds a UiBoxDesigner on a new child GameObject, then sizes
        /// it, places it and files it by name. activate then turns on every filed designer except
        /// those excluded through setAutoActivate, while deactivate turns all of them off. Focus is
        /// held in the single static UiBox.CurFocus, and Focus sets it only for focusable
        /// designers. UiCFG's constructor makes one tab for each CATEG before _MAX and runs the
        /// tab-creation callback while that tab is the output box's current tab; it then shows the
        /// first tab. UiGameMenu.appearCategory quits the shown category and clears BxR. It then
        /// builds and caches the category's UiGMC on first use, or a UiGMCCfg for SETTINGS.
        /// </summary>
        public enum FRAMETYPE { NORMAL, GRAMOIRE, NONE }
        public static UiBox CurFocus;
        public FRAMETYPE frametype;
        public void wh_animZero(bool w, bool h, int t) { }
        public float deperture_x, deperture_y;
        public static void FocusTo(UiBox Bx) => CurFocus = Bx;
        public static void BlurFrom(UiBox Bx) { if (CurFocus == Bx) CurFocus = null; }
    }

    public partial class UiBoxDesigner : Designer
    {
        public UiBox Box;
        public float w, swidth, use_h;
        public bool focusable;
        public UiBox getBox() => Box ??= gameObject.AddComponent<UiBox>();
        public UiBoxDesigner Focusable(bool f, bool use_cancel, aBtn Default) { focusable = f; return this; }
        public void Focus() { if (focusable) UiBox.FocusTo(getBox()); }
        public bool isFocused() => Box != null && UiBox.CurFocus == Box;
        public Designer endTab(bool do_br, bool fine) => endTab(do_br);
        public UiBoxDesigner WHanim(float w, float h) { WH(w, h); return this; }
        public UiBoxDesigner position(float x, float y, float dx = -1000f, float dy = -1000f, bool immediate = false) { getBox().transform.localPosition = new Vector3(x, y, 0f); return this; }
        public UiBoxDesigner positionD(float x, float y, int aim, float len) => position(x, y);
        public UiBoxDesigner posSetA(float x, float y, float dx, float dy, bool immediate = true) => position(x, y);
    }

    public partial class UiBoxDesignerFamily : MonoBehaviour
    {
        public enum MASKTYPE { FULL, CONTENT, NONE }
        public bool auto_deactive_gameobject = true, active;
        public readonly Dictionary<string, UiBoxDesigner> ODesigner = new Dictionary<string, UiBoxDesigner>();
        private readonly HashSet<UiBoxDesigner> NoAutoActivate = new HashSet<UiBoxDesigner>();
        public UiBoxDesigner Create(string name, float x, float y, float w, float h, int aim, float appear_len, MASKTYPE mask = MASKTYPE.FULL)
        {
            UiBoxDesigner Ds = new GameObject(name).AddComponent<UiBoxDesigner>(); Ds.transform.SetParent(transform, false);
            Ds.WH(w, h); Ds.w = w; Ds.swidth = w; Ds.use_h = h; Ds.position(x, y);
            ODesigner[name] = Ds; return Ds;
        }
        public void setAutoActivate(UiBoxDesigner Ds, bool f) { if (f) NoAutoActivate.Remove(Ds); else NoAutoActivate.Add(Ds); }
        public UiBoxDesignerFamily activate() { active = true; foreach (UiBoxDesigner Ds in ODesigner.Values) if (!NoAutoActivate.Contains(Ds)) Ds.activate(); return this; }
        public UiBoxDesignerFamily deactivate(bool immediate = false) { active = false; foreach (UiBoxDesigner Ds in ODesigner.Values) Ds.deactivate(); return this; }
        public void destruct() { deactivate(true); ODesigner.Clear(); }
    }

    public partial class aBtnNel : aBtn { }
    public partial class ColumnRowNel : ColumnRow { }
    public partial class ButtonSkinNelUi : ButtonSkin { public bool hilighted; }

    public partial class CfgEntry
    {
        public readonly string key;
        public FillBlock ElemP;
        public aBtnMeter ElemMeter;
        public CfgEntry(string _key) { key = _key; }
        public void getTextContentTo(STB Stb) => Stb.Add(key);
    }
    public partial class CFGSP { public static bool getSpecialDesc(string key, STB Stb) => false; }
    public partial class CFG { [MethodImpl(MethodImplOptions.NoInlining)] public static void readBinary(ByteReader Ba) { } }

    public partial class UiCFG
    {
        public enum CATEG { GAME, SOUND, GRAPHICS, KEYCONFIG, SNEAK_DIFFICULTY, _MAX }
        public enum STATE { NORMAL, GAME, RESET, DESC }
        public delegate void FnCfgTabCreateAfter(Designer Tab, CATEG categ);
        public readonly UiBoxDesignerFamily DsFamily;
        public readonly UiBoxDesigner BxOut, BxDesc;
        public readonly Designer DsSubmittion;
        public readonly bool is_title;
        public STATE ui_state;
        public string[] Atab_keys;
        public Designer[] ATabCateg = new Designer[(int)CATEG._MAX];
        public CfgEntry[][] AAEntry = new CfgEntry[(int)CATEG._MAX][];
        public Designer CurShowingTab, DsTabCR;
        public ColumnRow RTabCR;
        public BtnContainer<aBtn> BConResetChecks, BConResetU, BConResetTab;
        private readonly FnCfgTabCreateAfter FnDesignerCreateAfter;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UiCFG(UiBoxDesignerFamily _DsFamily, UiBoxDesigner _Bx, UiBoxDesigner _BxDesc, Designer _DsSubmittion, bool _is_title, bool _is_game, FnCfgTabCreateAfter _FnDesignerCreateAfter, bool _create_all = true)
        {
            DsFamily = _DsFamily; BxOut = _Bx; BxDesc = _BxDesc; DsSubmittion = _DsSubmittion; is_title = _is_title;
            ui_state = _is_game ? STATE.GAME : STATE.NORMAL; FnDesignerCreateAfter = _FnDesignerCreateAfter;
            Atab_keys = Enum.GetNames(typeof(CATEG)); Array.Resize(ref Atab_keys, (int)CATEG._MAX);
            for (int i = 0; i < (int)CATEG._MAX; i++)
            {
                Designer Tab = ATabCateg[i] = BxOut?.addTab(Atab_keys[i], BxOut.use_w, 100f, BxOut.use_w, 100f);
                AAEntry[i] = new CfgEntry[0];
                if (_create_all && Tab != null) createBoxDesignerContentMain(Tab, (CATEG)i);
                BxOut?.endTab();
            }
            CurShowingTab = ATabCateg[0];
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void createBoxDesignerContentMain(Designer CurTab, CATEG categ)
        {
            // The tab's rows go into the tab: it is the output's current tab while they are made.
            if (BxOut != null) BxOut.CurTab = CurTab;
            FnDesignerCreateAfter?.Invoke(CurTab, categ);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void initResetPrompt()
        {
            DsnDataChecks D = new DsnDataChecks();
            D.keys = new string[] { "Config_reset_all", "Config_reset_keys" };
            float h = 270f;
            BConResetChecks = MakeButtons(D.keys);
            BConResetU = MakeButtons(new string[] { "&&Reset", "&&Cancel" });
            foreach (aBtn B in BConResetU.ABtn) B.addClickFn(fnClickResetPrompt);
            BConResetTab = MakeButtons(new string[] { "reset_tab_0", "reset_tab_1" });
            BxDesc?.WH(BxDesc.use_w, h);
            ui_state = STATE.RESET;
        }
        private static BtnContainer<aBtn> MakeButtons(string[] keys)
        {
            BtnContainer<aBtn> BCon = new BtnContainer<aBtn>();
            foreach (string key in keys) { aBtn B = new GameObject(key).AddComponent<aBtn>(); B.title = key; BCon.Add(B); }
            return BCon;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public bool fnClickResetPrompt(aBtn B) { ui_state = STATE.NORMAL; return true; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void deactivateDesigner() => DsFamily?.deactivate();
        [MethodImpl(MethodImplOptions.NoInlining)] public void destruct() => deactivateDesigner();
        [MethodImpl(MethodImplOptions.NoInlining)] public void MainBoxRelink() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void resume() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void revertData() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void submitData() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public bool runBoxDesignerEdit() => !IN.isCancelPD();
        [MethodImpl(MethodImplOptions.NoInlining)] public bool changeConfigValue(aBtn B) => true;
        public void fineEnable() { }
        public void saveCurrentSelectingOnTab() { }
        public void showDescTab() => ui_state = STATE.DESC;
        public void fineTabVisibility(Designer Tab, bool immediate, bool fine_navi, bool force = false) => CurShowingTab = Tab ?? CurShowingTab;
        public void fineTabVisibility(string tab_key, bool immediate, bool fine_navi, bool force = false)
        {
            int i = Array.IndexOf(Atab_keys, tab_key);
            if (i >= 0) fineTabVisibility(ATabCateg[i], immediate, fine_navi, force);
        }
    }

    public partial class UiGMCCfg : UiGMC
    {
        public UiCFG EditCfg;
        public UiGMCCfg(UiGameMenu _Con) : base(_Con, CATEG.SETTINGS, true, 0, 0, 0, 0) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public override bool initAppearMain() => base.initAppearMain();
        public void releaseEvac() { }
    }

    public partial class M2MvColliderCreatorNoelCane
    {
        private PxlImage BaseImg_;
        public PxlImage BaseImg { get => BaseImg_; [MethodImpl(MethodImplOptions.NoInlining)] set => BaseImg_ = value; }
    }
}

namespace nel.gm
{
    // The game menu has ten categories (the loader counts them as GameMenuCategories.VanillaCategoryCount).
    public enum CATEG { NONE = -1, TOP, ITEM, MAGIC, MAP, QUEST, SETTINGS, _MAX = 10 }

    public partial class UiGMC
    {
        public readonly UiGameMenu Con;
        public readonly CATEG categ;
        public UiBoxDesigner BxR;
        public bool cancelable = true;
        public readonly byte subarea_btm_clms, subarea_btm_rows;
        public readonly float subarea_btm_row_height;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UiGMC(UiGameMenu _Con, CATEG _categ, bool _use_bxr, byte _subarea_top_clms, byte _subarea_top_rows, byte _subarea_btm_clms, byte _subarea_btm_rows, float _subarea_top_row_height = 0f, float _subarea_btm_row_height = 0f)
        {
            Con = _Con; categ = _categ; BxR = _Con?.BxR;
            subarea_btm_clms = _subarea_btm_clms; subarea_btm_rows = _subarea_btm_rows; subarea_btm_row_height = _subarea_btm_row_height;
        }
        public virtual bool initAppearMain() => true;
        public void initAppearWhole() { initAppearMain(); if (subarea_btm_clms > 0 && subarea_btm_rows > 0 && BxR != null) initAppearSubAreaInner(BxR, false); }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual bool initAppearSubAreaInner(UiBoxDesigner Ds, bool is_top) => false;
        public virtual void quitAppear() { }
        public virtual bool canInitEdit() => true;
        public virtual void initEdit() { }
        public virtual void quitEdit() { }
    }

    public partial class UiGameMenu : MonoBehaviour
    {
        public UiGMC[] AGmcCache = new UiGMC[(int)CATEG._MAX];
        public UiGMC AppearC;
        public UiBoxDesigner BxR;
        public Designer DsCateg;
        public aBtn EditFocusInitTo;
        public CATEG appear_categ = CATEG.NONE, waiting_categ_for_ = CATEG.NONE;
        public float af;
        public readonly float BXR_DELAYT = 10f;
        private bool active;
        [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { BxR = new GameObject("BxR").AddComponent<UiBoxDesigner>(); }
        public bool isActive() => active;
        [MethodImpl(MethodImplOptions.NoInlining)] public void activate() => active = true;
        [MethodImpl(MethodImplOptions.NoInlining)] public void deactivate() { active = false; quitAppearCategory(); }
        public void quitAppearCategory() { AppearC?.quitAppear(); AppearC = null; }
        public void BxRRemake(bool force) => BxR?.Clear();
        [MethodImpl(MethodImplOptions.NoInlining)] protected void createCategoryBtn(Designer Ds) => DsCateg = Ds;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void appearCategory(CATEG ct, bool force = false)
        {
            if (!force && appear_categ == ct) return;
            quitAppearCategory();
            appear_categ = ct;
            BxRRemake(force);
            DsCateg?.getBtn((int)ct)?.SetChecked(true);
            if (ct >= 0 && (int)ct < AGmcCache.Length) AppearC = AGmcCache[(int)ct] ??= ct == CATEG.SETTINGS ? new UiGMCCfg(this) : new UiGMC(this, ct, true, 0, 0, 0, 0);
            AppearC?.initAppearWhole();
        }
    }
}
