/* Stand-in for the game's world types (nel): the runtime NelM2DBase, saves and flags (COOK, GF, SVD), the game scene,
 * night and weather (NightController, WeatherItem), quests (QuestTracker), summoner battles (EnemySummoner, M2LpSummon,
 * nel.smnp.SummonerPlayer), the event listener, the log row, the whole map, the dojo and asset tables (MTR). Plain state. */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using XX;
using m2d;
using evt;
using PixelLiner;
using PixelLiner.PixelLinerLib;
using nel.gm;

namespace nel
{
    public partial class MGContainer
    {
        public readonly List<MagicItem> AMg = new List<MagicItem>();
        [MethodImpl(MethodImplOptions.NoInlining)] public MagicItem setMagic(M2MagicCaster Caster, MGKIND kind, MGHIT hit)
        {
            // A bomb kind gets its bomb's memory, which the thrower fills with the item.
            MagicItem Mg = new MagicItem { Caster = Caster, kind = kind, hittype = hit, id = AMg.Count + 1, Other = kind >= MGKIND.BOMB_SIMPLE && kind <= MGKIND.BOMB_MONEY ? new MgItemBomb.MgBombMem() : null };
            AMg.Add(Mg); return Mg;
        }
    }
    public partial class M2Freezer { public bool pausing; public bool isPausing() => pausing; }

    public partial class NelM2DBase : M2DBase
    {
        public enum MENU_OPEN { NONE, GAMEOPEN }
        public readonly M2Freezer Freezer = new M2Freezer();
        public UiGameMenu GM;
        public MGContainer MGC = new MGContainer();
        public PRNoel PlayerNoel;
        public NightController NightCon = new NightController();
        public NelItemManager IMNG = new NelItemManager();
        public QuestTracker QUEST = new QuestTracker();
        public M2LabelPoint.FnCreateLp FnCreateLp;
        public bool can_open_gamemenu = true, pre_map_active = true;
        public MENU_OPEN menu_open_;
        public MENU_OPEN menu_open { get => menu_open_; set { if (value != MENU_OPEN.GAMEOPEN || can_open_gamemenu) menu_open_ = value; } }
        [MethodImpl(MethodImplOptions.NoInlining)] public NelM2DBase(M2ImageContainer IMGS, bool _is_temp) { FnCreateLp = createLabelPoint; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void LoadAfter() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void mapActionInitted(Map2d Mp) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void mapActionClosed(Map2d Mp) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void restartGame(bool clear_gameover) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void destruct(bool destroy_obj)
        {
            if (curMap != null) { mapClosing(curMap); curMap.close(); curMap = null; }
            foreach (Component C in new Component[] { PlayerNoel, GM, GM?.BxR }) if (C != null) UnityEngine.Object.Destroy(C.gameObject);
            if (Instance == this) Instance = null;
        }
        public void quitGame(string scene_name) { transferring_game_stopping = true; destruct(true); UnityEngine.SceneManagement.SceneManager.LoadScene(scene_name); }
    }

    public partial class SceneGame : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDestroy() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public bool restartGameSceneASync(bool from_save = false) { M2D?.startWorld(); return from_save; }
    }

    public partial class UILogRow { public string text; public UILogRow(string _text) { text = _text; } }

    public partial class SVD
    {
        public partial class sFile { public int index; public sFile(int _index) { index = _index; } }
        [MethodImpl(MethodImplOptions.NoInlining)] public static string saveBinary(sFile Sf, ByteArray Ba)
        {
            try { Directory.CreateDirectory(Path.GetDirectoryName(pathOf(Sf))); File.WriteAllBytes(pathOf(Sf), Ba.getBytes()); return null; }
            catch (Exception e) { return e.Message; }
        }
    }

    public partial class COOK
    {
        public static string first_map_key, load_failure_announce = "", save_failure_announce = "";
        public static Dictionary<string, int> Osf = new Dictionary<string, int>();
        public static int getSF(string key) => key != null && Osf != null && Osf.TryGetValue(key, out int v) ? v : 0;
        [MethodImpl(MethodImplOptions.NoInlining)] public static void setSF(string key, int value) { (Osf ??= new Dictionary<string, int>())[key] = value; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void clear(bool clear_sf) { if (clear_sf) Osf?.Clear(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool canSave() => true;
        [MethodImpl(MethodImplOptions.NoInlining)] public static void initGameScene(NelM2DBase M2D) { loaded_from_save = loadGame(M2D); if (!loaded_from_save) newGame(M2D, false); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static void newGame(NelM2DBase M2D, bool is_temp) { Osf = new Dictionary<string, int>(); M2D?.newGame(); }
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool readBinaryContent(ByteArray Ba, SVD.sFile Sf, NelM2DBase M2D) => Ba != null && M2D != null && M2D.readSave(Ba.getBytes());
        [MethodImpl(MethodImplOptions.NoInlining)] public static bool createNewSave(SVD.sFile Sf, NelM2DBase M2D, bool is_auto) => canSave() && M2D != null && SVD.saveBinary(Sf, new ByteArray(M2D.writeSave())) == null;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static UILogRow autoSave(NelM2DBase M2D, bool is_bench, bool force)
        {
            save_failure_announce = "";
            if (!canSave() && !force) return null;
            if (M2D != null) save_failure_announce = SVD.saveBinary(new SVD.sFile(0), new ByteArray(M2D.writeSave())) ?? "";
            return new UILogRow("autosave");
        }
    }

    public partial class GF
    {
        public static bool initted;
        public static Dictionary<string, bool> Onamed_b = new Dictionary<string, bool>();
        public static Dictionary<string, uint> Onamed_c = new Dictionary<string, uint>();
        public static int pvv;
        public static bool getB(string key) => Onamed_b.TryGetValue(key, out bool v) && v;
        public static uint getC(string key) => Onamed_c.TryGetValue(key, out uint v) ? v : 0u;
        public static void setB(string key, bool value) => Onamed_b[key] = value;
        public static void setC(string key, uint value) => Onamed_c[key] = value;
        public static void setPVV(int value, bool fine_flag) => pvv = value;
    }

    public partial class WeatherItem
    {
        public enum WEATHER { NORMAL, THUNDER, FOG, MIST, WIND, PLAGUE, DROUGHT, _MAX }
        public partial class WeatherDescription { public int conflict; }
        private static readonly WeatherDescription[] ADesc = new WeatherDescription[(int)WEATHER._MAX];
        public static WeatherDescription getDescription(WEATHER w) => ADesc[(int)w] ??= new WeatherDescription();
    }

    public partial class NightController
    {
        public int night_level, current_weather_bit, additional_danger;
        private readonly List<KeyValuePair<string, int>> ATempWeather = new List<KeyValuePair<string, int>>();
        private int base_weather_bit;
        public bool isNight() => night_level > 0;
        public bool hasWeather(WeatherItem.WEATHER w) => (current_weather_bit & (1 << (int)w)) != 0;
        public float getDangerLevel() => night_level + additional_danger;
        [MethodImpl(MethodImplOptions.NoInlining)] public void clearWithoutNightLevel() { current_weather_bit = 0; additional_danger = 0; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void clearWeather() => current_weather_bit = 0;
        [MethodImpl(MethodImplOptions.NoInlining)] public void clear() { clearWithoutNightLevel(); night_level = 0; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void SummonerDefeated(EnemySummoner Smn) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void weatherShuffle() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void addAdditionalDangerLevel(int v) => additional_danger += v;
        [MethodImpl(MethodImplOptions.NoInlining)] public void setAdditionalDangerLevelManual(int v) => additional_danger = v;
        [MethodImpl(MethodImplOptions.NoInlining)] public void readBinaryFrom(ByteReader Ba) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void initTemporaryWeather(string key, int weather_bit)
        {
            // The world's own weather stays below the temporary ones: the key laid last with a weather shows, -1 takes a key's away.
            if (ATempWeather.Count == 0) base_weather_bit = current_weather_bit;
            ATempWeather.RemoveAll(P => P.Key == key);
            if (weather_bit >= 0) ATempWeather.Add(new KeyValuePair<string, int>(key, weather_bit));
            int top = ATempWeather.FindLastIndex(P => P.Value != 0);
            current_weather_bit = top >= 0 ? ATempWeather[top].Value : base_weather_bit;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void applyWeatherDebug(string s)
        {
            if (s != null && Enum.TryParse(s.TrimStart('!'), out WeatherItem.WEATHER w)) current_weather_bit = 1 << (int)w;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void applyDangerousFromEvent(int v) => additional_danger = v;
        [MethodImpl(MethodImplOptions.NoInlining)] public void changeTo(int level) => night_level = level;
        [MethodImpl(MethodImplOptions.NoInlining)] public void fineLevel() { }
    }

    public partial class QuestTracker
    {
        public partial class Quest { public string key; public int end_phase; public Quest(string _key, int _end_phase) { key = _key; end_phase = _end_phase; } }
        public partial class QuestProgress { public Quest Q; public int phase; public QuestProgress(Quest _Q) { Q = _Q; } }
        public readonly Dictionary<string, Quest> OQuest = new Dictionary<string, Quest>();
        public List<QuestProgress> AProg = new List<QuestProgress>(), AProgFinished = new List<QuestProgress>();
        public QuestProgress Focused;
        public Quest Get(string key, bool no_error = false) => key != null && OQuest.TryGetValue(key, out Quest Q) ? Q : null;
        public QuestProgress getProgressObject(Quest Q, bool consider_finished)
        {
            return AProg.Find(p => p.Q == Q) ?? (consider_finished ? AProgFinished.Find(p => p.Q == Q) : null);
        }
        public QuestProgress getHeadQuest() => Focused ?? (AProg.Count > 0 ? AProg[0] : null);
        [MethodImpl(MethodImplOptions.NoInlining)] public void newGame() { AProg.Clear(); AProgFinished.Clear(); Focused = null; }
        [MethodImpl(MethodImplOptions.NoInlining)] public void readBinaryFrom(ByteReader Ba) { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool updateQuest(string k, int phase, bool show_announce = true)
        {
            Quest Q = Get(k);
            if (Q == null) return false;
            QuestProgress P = getProgressObject(Q, false);
            if (P == null) AProg.Add(P = new QuestProgress(Q));
            P.phase = phase;
            if (phase >= Q.end_phase) { AProg.Remove(P); AProgFinished.Add(P); }
            return true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool remove(string k, bool consider_finished)
        {
            int n = AProg.RemoveAll(p => p.Q?.key == k);
            if (consider_finished) n += AProgFinished.RemoveAll(p => p.Q?.key == k);
            return n > 0;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProgressAnounce(QuestProgress P, int phase) { if (P != null) P.phase = phase; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void setFocusedQuest(QuestProgress P) => Focused = P;
    }

    public partial class UiQuestCard { [MethodImpl(MethodImplOptions.NoInlining)] public bool fnClickTrackingStart(aBtn B) => true; }

    public partial class M2LpSummon : M2LabelPoint
    {
        public EvReader Reader; public bool type_no_effect;
        public EnemySummoner openSummoner(EvReader ER, string key, bool force) => EnemySummoner.ActiveScript = new EnemySummoner(this);
    }

    public partial class EnemySummoner
    {
        public static EnemySummoner ActiveScript;
        private readonly M2LpSummon Lp;
        public EnemySummoner(M2LpSummon _Lp) { Lp = _Lp; }
        public M2LpSummon getSummonedArea() => Lp;
        public static bool isActiveBorder() => ActiveScript != null;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void close(bool defeated, bool immediate) { if (ActiveScript == this) ActiveScript = null; }
    }

    public partial class NelM2DEventListener
    {
        [MethodImpl(MethodImplOptions.NoInlining)] public bool EvtRead(StringHolder rER) => false;
        [MethodImpl(MethodImplOptions.NoInlining)] public int EvtCacheRead(CsvReader rER) => 0;
    }

    public partial class WholeMapItem
    {
        public partial class WMTransferPoint { public class WMRectItem { public string key; public int aim; public Map2d Mp; public WMRectItem(string _key, int _aim, Map2d _Mp) { key = _key; aim = _aim; Mp = _Mp; } } }
        [MethodImpl(MethodImplOptions.NoInlining)] public WMTransferPoint.WMRectItem getDepertureRect(Map2d SrcMp, int aim, string jump_key) => null;
    }

    public partial class MTR
    {
        public static PxlSequence AItemIcon, AMagicIconL, AMagicIconS;
        public static PrPoseContainer PConNoelAnim;
        public static string VcNoelSource = "noel";
    }
}

namespace nel.smnp
{
    public enum SmnEnemyKind { NORMAL }
    public partial class SummonerPlayer
    {
        public EnemySummoner Summoner;
        public SummonerPlayer(EnemySummoner _Summoner) { Summoner = _Summoner; }
        [MethodImpl(MethodImplOptions.NoInlining)] public virtual bool run(float fcnt) => Summoner != null;
        [MethodImpl(MethodImplOptions.NoInlining)] protected virtual void prepareEnemyConentFromScript(List<SmnEnemyKind> AKindL) { }
    }
    public partial class SummonerPlayerDefault : SummonerPlayer
    {
        public SummonerPlayerDefault(EnemySummoner _Summoner) : base(_Summoner) { }
        [MethodImpl(MethodImplOptions.NoInlining)] public override bool run(float fcnt) => base.run(fcnt);
        [MethodImpl(MethodImplOptions.NoInlining)] protected override void prepareEnemyConentFromScript(List<SmnEnemyKind> AKindL) => AKindL.Add(SmnEnemyKind.NORMAL);
    }
}

namespace nel.mgm.dojo
{
    public partial class MgmDojo { [MethodImpl(MethodImplOptions.NoInlining)] public bool learnSkill(PrSkill Sk) { Sk?.Obtain(false); return Sk != null; } }
}
