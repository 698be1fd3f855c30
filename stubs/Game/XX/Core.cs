/* Stand-in for the game's core XX types: text tables (TX), input (IN, KEY), sound state (SND, SndPlayer,
 * BGM), resources (MTRX), helpers (X, FEnum, NDic, Flagger, STB), script rows (StringHolder, CsvReader),
 * the error logger and shared enums. Plain state, no device. Once a frame (after LateUpdate) the game
 * loop counts the frame, updates key presses, steps the current map's movers and lets go of the cancel
 * push-down. The text tables (four languages, English current) are read as the game starts and again on a
 * text reload. */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using PixelLiner;
using UnityEngine;

namespace XX
{
    public enum ALIGN { LEFT, CENTER, NONE }
    public enum ALIGNY { TOP, MIDDLE }
    public enum AIM { L, T, R, B }
    public enum MGATTR { NORMAL }

    public static partial class CAim
    {
        public static int _XD(AIM a, int len = 1) => a == AIM.L ? -len : a == AIM.R ? len : 0;
    }

    internal static class GameLoop
    {
#pragma warning disable CA2255 // the stand-in game hooks its own frame onto the engine loop
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Hook() => EngineLoop.GuiPass += Frame;
        private static void Frame()
        {
            IN.totalframe++;
            IN.KA.updatePressing();
            m2d.M2DBase.Instance?.runFrame();
            // A push-down lasts the frame it came in.
            IN.cancel_pd = false;
        }
    }

    public sealed partial class STB : IDisposable
    {
        private readonly StringBuilder sb = new StringBuilder();
        public STB Add(string s) { sb.Append(s); return this; }
        public STB AddTxA(string title) => Add(TX.Get(title));
        public void Dispose() => sb.Clear();
        public override string ToString() => sb.ToString();
    }

    public partial class Flagger
    {
        private readonly HashSet<string> keys = new HashSet<string>();
        public void Add(string key) => keys.Add(key);
        public void Rem(string key) => keys.Remove(key);
        public bool isActive() => keys.Count > 0;
    }

    public partial class TX
    {
        public partial class TXFamily
        {
            public string key;
            public MFont Font;
            public readonly Dictionary<string, TX> O = new Dictionary<string, TX>();
            public TXFamily(string key) { this.key = key; }
            public TX Get(string title) => title != null && O.TryGetValue(title, out TX t) ? t : null;
            public MFont getDefaultFont() => Font;
        }
        public static readonly List<TXFamily> AFamily = new List<TXFamily>();
        public static TXFamily TxCon, TxConDef, TxConEng;
        public string title;
        public string text { get; private set; }
        public TX(string title) { this.title = title; }
        public void setContent(string value) => text = value;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TX getTX(string title, bool no_make = false, bool no_error = false, TXFamily NowFam = null)
        {
            TXFamily fam = NowFam ?? TxCon;
            TX tx = fam?.Get(title) ?? TxConDef?.Get(title);
            if (tx == null && !no_make && fam != null) fam.O[title] = tx = new TX(title);
            return tx;
        }
        public static string Get(string title) => getTX(title, true, true)?.text ?? title;
        public static TXFamily getCurrentFamily() => TxCon;
        public static TXFamily getFamilyByName(string name) => AFamily.Find(f => f.key == name);
        public static MFont getDefaultFont() => TxCon?.Font ?? TxConDef?.Font;
        public static STB PopBld() => new STB();
        public static int countLine(string s) => string.IsNullOrEmpty(s) ? 0 : s.Split('\n').Length;
        public static bool headerIs(string s, string header, int start, char splitter, bool must_have_splitter, bool ignore_case)
        {
            if (s == null || header == null || s.Length < start + header.Length) return false;
            if (string.Compare(s, start, header, 0, header.Length, ignore_case) != 0) return false;
            int e = start + header.Length;
            return e == s.Length ? !must_have_splitter : s[e] == splitter;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void changeFamily(string key) { TxCon = getFamilyByName(key) ?? TxCon; }

        /// <summary>The game's text tables: its own few keys, with a text for each language family (English, Simplified and
        /// Traditional Chinese, and Japanese, the default family, keyed "_").</summary>
        private static readonly string[] AFamilyKeys = { "en", "zh-cn", "zh-tc", "_" };
        private static readonly (string title, string[] texts)[] ATable =
        {
            ("btn_new_game", new[] { "New Game", "新游戏", "新遊戲", "はじめから" }),
            ("btn_continue", new[] { "Continue", "继续游戏", "繼續遊戲", "つづきから" }),
            ("btn_option", new[] { "Options", "设置", "設定", "オプション" }),
            ("btn_quit", new[] { "Quit", "退出", "離開", "おわる" }),
        };
#pragma warning disable CA2255 // the game reads its text tables as it starts
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void readTables() => reloadTx();

        /// <summary>Reads the text tables again into their families (made on the first read, English current): each entry
        /// holds its table text again.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void reloadTx()
        {
            for (int i = 0; i < AFamilyKeys.Length; i++)
            {
                TXFamily fam = getFamilyByName(AFamilyKeys[i]);
                if (fam == null) AFamily.Add(fam = new TXFamily(AFamilyKeys[i]));
                foreach (var (title, texts) in ATable) (fam.Get(title) ?? (fam.O[title] = new TX(title))).setContent(texts[i]);
            }
            TxConDef ??= getFamilyByName("_"); TxConEng ??= getFamilyByName("en"); TxCon ??= TxConEng;
        }
    }

    public partial class KEY
    {
        public float mvZ, mvX, mvC, mvA, mvS, mvD, mvLSH, mvTA, mvBA, mvLA, mvRA;
        [MethodImpl(MethodImplOptions.NoInlining)] public void updatePressing() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void clearPress() { mvZ = mvX = mvC = mvA = mvS = mvD = mvLSH = mvTA = mvBA = mvLA = mvRA = 0f; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void clearPushDown() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void clearMagicPushDown() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void clearMenuPushDown() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void clearArrowPD() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void clearAttackPushDown() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void holdArrowInput() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void clearCancelPushDown() { }
    }

    public static partial class IN
    {
        public static KEY KA = new KEY();
        public static readonly Flagger FlgUiUse = new Flagger();
        public static int totalframe;
        public static float wh = 640f, hh = 360f;
        public static string gui_layer_name = "UI";
        public static bool cancel, cancel_pd, lp, rp;
        public static bool isCancel() => cancel;
        public static bool isCancelPD() => cancel_pd;
        public static bool isLP(int n = 1) => lp;
        public static bool isRP(int n = 1) => rp;
        public static void clearCancelPushDown(bool hold = false) => cancel_pd = false;
        public static void clearPushDown(bool hold = false) { cancel_pd = lp = rp = false; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void clearKeyState(string key, bool only_pd = true) { }
        public static void quitGame(string scene = null) => Application.Quit();
        public static GameObject CreateGob(GameObject Parent, string name, bool add_parent_layer = true)
        {
            GameObject g = new GameObject(name);
            if (Parent != null) g.transform.SetParent(Parent.transform, false);
            return g;
        }
        public static void setZ(Transform T, float z) { Vector3 p = T.localPosition; p.z = z; T.localPosition = p; }
        public static void PosP(Transform T, float x, float y, float z) => T.localPosition = new Vector3(x, y, z);
        public static void PosP2(Transform T, float x, float y) => T.localPosition = new Vector3(x, y, T.localPosition.z);
    }

    public static partial class X
    {
        public static bool ENG_MODE;
        public static float AF_EF = 1f;
        private static uint xorsp = 2463534242u;
        public static uint XORSP() { xorsp ^= xorsp << 13; xorsp ^= xorsp >> 17; xorsp ^= xorsp << 5; return xorsp; }
        public static float Mn(float a, float b) => a < b ? a : b;
        public static float COSI(float t, float period) => Mathf.Cos(t / period * Mathf.PI * 2f);
        public static float ZLINE(float v, float max = 1f) => max == 0f ? 0f : Mathf.Clamp01(v / max);
        public static Vector2 ROTV2e(Vector2 v, float r) => new Vector2(v.x * Mathf.Cos(r) - v.y * Mathf.Sin(r), v.x * Mathf.Sin(r) + v.y * Mathf.Cos(r));
    }

    public static partial class MTRX
    {
        public static int loaded;
        public static Color32 ColTrnsp = new Color32(0, 0, 0, 0);
        public static C32 cola = new C32();
        public static Material MtrMeshNormal = new Material((Shader)null);
        public static readonly Dictionary<string, PxlFrame> OPF = new Dictionary<string, PxlFrame>();
        public static bool prepared { [MethodImpl(MethodImplOptions.NoInlining)] get => loaded == 7; }
        public static PxlFrame getPF(string key) => key != null && OPF.TryGetValue(key, out PxlFrame f) ? f : null;
        public static void assignPxlImages(string key, PxlFrame F) { if (F == null) OPF.Remove(key); else OPF[key] = F; }
        public static Shader blend2ShaderImg(BLEND blend) => Shader.Find("Img" + blend);
        public static Material newMtr(Shader S) => new Material(S);
        public static void releaseMI(PxlCharacter Pc, bool release_texture = true, bool release_material = false) { }
    }

    public partial class SndPlayer : IDisposable
    {
        public enum SNDTYPE { SE, UI }
        public string key, cue;
        public SNDTYPE type;
        public bool playing;
        private CriWare.CriAtomExPlayer Pl = new CriWare.CriAtomExPlayer();
        public SndPlayer(string key, SNDTYPE type) { this.key = key; this.type = type; }
        public bool play(string cue, bool loop = false)
        {
            this.cue = cue; playing = !string.IsNullOrEmpty(cue);
            Pl.status = playing ? CriWare.CriAtomExPlayer.Status.Playing : CriWare.CriAtomExPlayer.Status.Stop;
            return playing;
        }
        public void Stop() { playing = false; Pl.status = CriWare.CriAtomExPlayer.Status.Stop; }
        public CriWare.CriAtomExPlayer getPlayerInstance() => Pl;
        public void Dispose() => Stop();
    }

    public static partial class SND
    {
        public static readonly SndPlayer Ui = new SndPlayer("ui", SndPlayer.SNDTYPE.UI);
        private static int master = 100, se = 100, voice = 100, bgm = 100;
        public static int master_volume { get => master; [MethodImpl(MethodImplOptions.NoInlining)] set => master = value; }
        public static int volume { get => se; [MethodImpl(MethodImplOptions.NoInlining)] set => se = value; }
        public static int voice_volume { get => voice; [MethodImpl(MethodImplOptions.NoInlining)] set => voice = value; }
        public static int bgm_volume { get => bgm; [MethodImpl(MethodImplOptions.NoInlining)] set => bgm = value; }
    }

    public static partial class BGM
    {
        public partial class BgmPlayer
        {
            public string timing, cue;
            public bool playing;
            public float volume = 1f;
            [MethodImpl(MethodImplOptions.NoInlining)] public void releaseSheets() { cue = timing = null; playing = false; }
        }
        public static BgmPlayer CurPl, NextPl;
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void initBgm() { CurPl ??= new BgmPlayer(); }
        public static void load(string timing, string cue, bool force = false)
        {
            initBgm();
            NextPl = new BgmPlayer { timing = timing, cue = cue };
        }
        public static void play(float fadein = 0f) { if (NextPl != null) { CurPl = NextPl; NextPl = null; } if (CurPl != null) CurPl.playing = CurPl.cue != null; }
        public static void stop(bool fade = false, bool release = true) { if (CurPl != null) CurPl.playing = false; }
        public static void fadein(float vol, float frames) { play(); if (CurPl != null) CurPl.volume = vol / 100f; }
        public static void fadeout(float vol, float frames, bool stop_after = true) { if (CurPl != null) { CurPl.volume = vol / 100f; if (stop_after) CurPl.playing = false; } }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void replace(float fadeout_t, float fadein_t, bool play_next = true, bool release = true, float vol = 1f)
        {
            if (NextPl == null) return;
            CurPl = NextPl; NextPl = null;
            CurPl.playing = play_next; CurPl.volume = vol;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void runBGM(float fcnt) { }
        public static bool isFrontPlaying() => CurPl != null && CurPl.playing;
        public static void getFrontBgm(out string timing, out string cue) { timing = CurPl?.timing; cue = CurPl?.cue; }
    }

    public static partial class Logger
    {
        public enum ERRORFLAG { NONE }
        public static string error_occur_path;
        public static ERRORFLAG loaded_file_error_flag;
    }

    public static partial class FEnum<T> where T : struct, Enum
    {
        public static Dictionary<string, T> Ostr;
        private static readonly Dictionary<T, string> Pre = new Dictionary<T, string>();
        public static void Init()
        {
            Ostr = new Dictionary<string, T>();
            foreach (T v in Enum.GetValues(typeof(T))) Ostr[v.ToString()] = v;
            foreach (KeyValuePair<T, string> p in Pre) Ostr[p.Value] = p.Key;
        }
        public static void PreDefineToStr(T value, string name) { Pre[value] = name; if (Ostr != null) Ostr[name] = value; }
        public static bool TryParse(string s, out T value, bool ignore_case = false, bool no_error = false)
        {
            if (Ostr == null) Init();
            if (s != null && Ostr.TryGetValue(s, out value)) return true;
            if (ignore_case && s != null)
                foreach (KeyValuePair<string, T> p in Ostr)
                    if (string.Equals(p.Key, s, StringComparison.OrdinalIgnoreCase)) { value = p.Value; return true; }
            return Enum.TryParse(s, ignore_case, out value);
        }
    }

    public partial class NDic<T> : Dictionary<string, T> { public T Get(string key) => key != null && TryGetValue(key, out T v) ? v : default; }

    public partial class StringHolder
    {
        protected string[] Acell = Array.Empty<string>();
        public StringHolder() { }
        public StringHolder(StringHolder Src, CsvReader Rd) { if (Src != null) Acell = (string[])Src.Acell.Clone(); }
        public int clength => Acell.Length;
        public string cmd => getIndex(0);
        public string _1 => getIndex(1);
        public string getIndex(int i) => i >= 0 && i < Acell.Length ? Acell[i] : null;
    }

    public partial class CsvReader : StringHolder
    {
        protected string[] Alines = Array.Empty<string>();
        public int cur_line = -1;
        public CsvReader() { }
        public void parseText(string text) { Alines = (text ?? "").Replace("\r", "").Split('\n'); cur_line = -1; }
    }

    public interface IRunAndDestroy { bool run(float fcnt); void destruct(); }
}
