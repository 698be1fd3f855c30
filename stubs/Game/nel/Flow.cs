/* Stand-in for the game's own flow: its scenes (SceneTitle with the title SceneTitleTemp, SceneGame), the title moving from
 * its logo (while the assets load) to its top menu, the game's tables (items, enemies, enhancers, skills, a store), a new
 * game or a saved one building the world (NelM2DBase with three maps joined by exits, the player, a couple of enemies,
 * storages, night, quests, flags, the game menu), map changes, the save file in the game folder, the world's frame (game
 * menu, events, BGM) and the quit back to the title. Plain data; the scenes lay out their objects as Unity would. The
 * title's options open the settings screen (UiCFG) and its language button steps to the next text family. */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using XX;
using m2d;
using nel.gm;
using nel.title;
using PixelLiner.PixelLinerLib;
using evt;

namespace nel
{
    internal static partial class GameScenes
    {
#pragma warning disable CA2255 // the game lists its scenes in the player's build as soon as it loads
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Build()
        {
            SceneManager.BuildScenes.Add(new KeyValuePair<string, Func<GameObject>>("SceneTitle", () => new GameObject("SceneTitle", typeof(SceneTitleTemp))));
            SceneManager.BuildScenes.Add(new KeyValuePair<string, Func<GameObject>>("SceneGame", () => new GameObject("SceneGame", typeof(SceneGame))));
        }

        /// <summary>The game's data, read once the assets are loaded: a few items, a couple of enemies, and (the first time) the recipe table.</summary>
        internal static void LoadData()
        {
            int id = 1;
            foreach (string key in new[] { "fruit_apple", "fruit_mushroom", "mtr_water", "tool_bomb", "Recipe_cl_food_apple", "Enhancer_hp", "Enhancer_atk", "enhancer_slot" })
            {
                if (NelItem.GetById(key) == null) NelItem.CreateItemEntry(key, new NelItem(key, 10, 20, 99) { category = key.StartsWith("fruit_") ? NelItem.CATEG.FOOD_EATTABLE : NelItem.CATEG.ETC }, id, false);
                id++;
            }
            foreach (string key in new[] { "slime", "golem" }) if (!NDAT.OData.ContainsKey(key)) NDAT.OData[key] = new NOD.BasicData { key = key };
            if (!recipes_read) { recipes_read = true; RCP.initScript(); }
        }

        private static bool recipes_read;
    }

    public partial class SceneGame
    {
        private NelM2DBase M2D;

        /// <summary>Builds the world: a new game, or the save the title chose (COOK.load_file).</summary>
        public void Start()
        {
            M2D = new NelM2DBase(null, false);
            M2D.loadWorld();
            COOK.initGameScene(M2D);
            restartGameSceneASync(COOK.loaded_from_save);
            SceneManager.UnloadScene("SceneTitle");
        }

        /// <summary>The world's frame: the game menu opens on request and closes on cancel; the next stacked event opens
        /// and the listener reads its script line by line (a wait listener pauses it until a frame's poll lets go), then
        /// it ends; the BGM runs.</summary>
        public void Update()
        {
            if (M2D == null || M2DBase.Instance != M2D) return;
            if (M2D.menu_open_ == NelM2DBase.MENU_OPEN.GAMEOPEN) { M2D.menu_open_ = NelM2DBase.MENU_OPEN.NONE; if (!M2D.GM.isActive()) M2D.GM.activate(); }
            else if (M2D.GM.isActive() && IN.isCancelPD()) M2D.GM.deactivate();
            if ((EV.curEv != null || EV.listenerOpen()) && !EV.pollWait())
            {
                EvReader R = EV.curEv;
                while (!EV.isWaiting && R.read()) M2D.EvListener.EvtRead(R);
                if (!EV.isWaiting) EV.evEnd();
            }
            BGM.runBGM(1f);
        }
    }

    internal static partial class GameScenes
    {
        /// <summary>The game's tables beside its items, read once: enhancers, skills and a store.</summary>
        internal static void LoadTables()
        {
            if (tables_read) return;
            tables_read = true;
            ENHA.AEh.Add(new ENHA.Enhancer("hp", 1));
            ENHA.AEh.Add(new ENHA.Enhancer("atk", 2));
            SkillManager.define(new PrSkill("dash", 1), new PrSkill("slide", 2));
            StoreManager.Get("town_store");
        }

        private static bool tables_read;
    }

    public partial class NelM2DBase
    {
        /// <summary>The maps of the world with their exits, and the enemies each holds.</summary>
        private static readonly (string key, string[] exits, string[] enemies)[] AWorldMap =
        {
            ("town", new[] { "forest" }, new string[0]),
            ("forest", new[] { "town", "cave" }, new[] { "slime", "slime" }),
            ("cave", new[] { "forest" }, new[] { "golem" }),
        };

        internal readonly NelM2DEventListener EvListener = new NelM2DEventListener();

        private M2LabelPoint createLabelPoint(string cmd, M2MapLayer Lay) => new M2LabelPoint(cmd, 0, Lay);

        /// <summary>Reads the maps (each with a start point, exits and enemy spawn points), the player and the game menu.</summary>
        internal void loadWorld()
        {
            foreach (var (key, exits, enemies) in AWorldMap)
            {
                Map2d Mp = new Map2d(this, key);
                M2MapLayer Lay = new M2MapLayer(Mp, "base");
                int i = 0;
                foreach (string cmd in new[] { "start" }.Concat(exits.Select(e => "exit_" + e)).Concat(enemies.Select(e => "enemy_" + e)))
                {
                    M2LabelPoint Lp = FnCreateLp(cmd, Lay) ?? createLabelPoint(cmd, Lay);
                    Lp.x = 56f * ++i; Lp.y = 112f; Lp.w = Lp.h = 28f;
                    Mp.addPoint(Lp);
                }
            }
            QUEST.OQuest["q_mushroom"] = new QuestTracker.Quest("q_mushroom", 2);
            QUEST.OQuest["q_cave"] = new QuestTracker.Quest("q_cave", 3);
            PlayerNoel = new GameObject("noel").AddComponent<PRNoel>();
            PlayerNoel.key = "noel";
            GM = new GameObject("UiGameMenu").AddComponent<UiGameMenu>();
            LoadAfter();
        }

        /// <summary>A new game: full player, empty storages and coins, day, no quest, the flags at their start, the first map.</summary>
        internal void newGame()
        {
            GF.initted = true;
            GF.Onamed_b["cave_opened"] = false;
            GF.Onamed_c["slimes_defeated"] = 0;
            GF.pvv = 0;
            PlayerNoel.maxhp = PlayerNoel.hp = 150; PlayerNoel.maxmp = PlayerNoel.mp = 100;
            PlayerNoel.newGame();
            IMNG.getInventory().clearAllItems(32); IMNG.getInventoryPrecious().clearAllItems(999); IMNG.getInventoryEnhancer().clearAllItems(999);
            CoinStorage.newGame();
            NightCon.clear();
            QUEST.newGame();
            SkillManager.newGame();
            ENHA.newGame();
            COOK.first_map_key = AWorldMap[0].key;
        }

        /// <summary>Enters the first map (COOK.first_map_key) with the player at its start point.</summary>
        internal void startWorld()
        {
            transferring_game_stopping = false;
            Map2d Mp = getMapObject().Get(COOK.first_map_key) ?? getMapObject().Get(AWorldMap[0].key);
            changeMap(Mp);
            Mp.assignCenterPlayer(PlayerNoel);
            PlayerNoel.setToLabelPt("start");
        }

        protected override void mapOpened(Map2d Mp)
        {
            int i = 0;
            foreach (M2LabelPoint Lp in Mp.labelPoints().Where(l => l.key.StartsWith("enemy_")))
            {
                string key = Lp.key.Substring(6);
                NelEnemy En = NDAT.createByKey(Mp, key, "_" + i++);
                En.maxhp = En.hp = 30;
                En.appear(Mp, NDAT.OData[key]);
                En.setTo(Lp.mapfocx, Lp.mapfocy);
            }
            BGM.load("field", "bgm_" + Mp.key);
            BGM.replace(0f, 0f);
            mapActionInitted(Mp);
        }

        protected override void mapClosing(Map2d Mp)
        {
            mapActionClosed(Mp);
            foreach (M2Mover Mv in Mp.getVectorMover()) if (Mv is NelEnemy) { Mv.destruct(); UnityEngine.Object.Destroy(Mv.gameObject); }
        }

        /// <summary>The world's save content: the current map, gold, the story flags and the precious items (enhancer slots,
        /// recipe books), one "key=value" a line.</summary>
        internal byte[] writeSave()
        {
            StringBuilder Sb = new StringBuilder().Append("map=").Append(curMap?.key).Append('\n').Append("gold=").Append(CoinStorage.getCount()).Append('\n');
            foreach (var kv in COOK.Osf) Sb.Append("sf.").Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
            foreach (var kv in IMNG.getInventoryPrecious().getWholeInfoDictionary()) Sb.Append("precious.").Append(kv.Key).Append('=').Append(kv.Value.total).Append('\n');
            return Encoding.UTF8.GetBytes(Sb.ToString());
        }

        internal bool readSave(byte[] Abuf)
        {
            string[] Alines = Encoding.UTF8.GetString(Abuf).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            if (Alines.Length < 2 || !Alines[0].StartsWith("map=")) return false;
            newGame();
            COOK.Osf = new Dictionary<string, int>();
            foreach (string line in Alines)
            {
                int eq = line.IndexOf('=');
                string key = line.Substring(0, eq), value = line.Substring(eq + 1);
                if (key == "map") COOK.first_map_key = value;
                else if (key == "gold") CoinStorage.addCount(int.Parse(value), CoinStorage.CTYPE.GOLD, false);
                else if (key.StartsWith("sf.")) COOK.Osf[key.Substring(3)] = int.Parse(value);
                else if (key.StartsWith("precious.")) IMNG.getInventoryPrecious().readSaved(NelItem.GetById(key.Substring(9)), int.Parse(value));
            }
            return true;
        }
    }

    public partial class ItemStorage
    {
        /// <summary>An item read back with a save: in the storage again, not added (no gain of the player's).</summary>
        internal void readSaved(NelItem Itm, int count) { if (Itm == null) return; (OInfo[Itm] = new ObtainInfo()).Agrade[0] = count; ARow.Add(new Row { Data = Itm }); }
    }

    public partial class SkillManager { internal static void define(params PrSkill[] ASk) { foreach (PrSkill S in ASk) OSkill[S.key] = S; } }

    public partial class CoinStorage { internal static void newGame() { foreach (CoinEntry E in AEntry) E.newGame(); } }

    public partial class NelEnemy
    {
        /// <summary>The enemy's AI pass, once a frame while it lives.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public override void runPre() { if (is_alive) getAI().consider(1f, TS); }
    }

    public partial class COOK
    {
        /// <summary>The save the title chose to continue, read by the next game scene; null for a new game.</summary>
        public static SVD.sFile load_file;
        internal static bool loaded_from_save;

        /// <summary>Reads load_file into the world; false when it is missing or unreadable.</summary>
        internal static bool loadGame(NelM2DBase M2D)
        {
            SVD.sFile Sf = load_file;
            load_file = null;
            if (Sf == null) return false;
            byte[] Abuf = File.Exists(SVD.pathOf(Sf)) ? File.ReadAllBytes(SVD.pathOf(Sf)) : null;
            load_failure_announce = Abuf == null ? "no save in slot " + Sf.index : "";
            return readBinaryContent(Abuf == null ? null : new ByteArray(Abuf), Sf, M2D);
        }
    }

    public partial class SVD
    {
        /// <summary>The file of a save slot: save/save{index}.dat in the game folder.</summary>
        internal static string pathOf(sFile Sf) => Path.Combine(Path.GetDirectoryName(Application.dataPath) ?? ".", "save", "save" + Sf.index.ToString("00") + ".dat");
    }
}

namespace m2d
{
    public partial class M2DBase
    {
        /// <summary>The game runtime's part in a map change, once the map is current and open / before it closes.</summary>
        protected virtual void mapOpened(Map2d Mp) { }
        protected virtual void mapClosing(Map2d Mp) { }
    }

    public partial class Map2d
    {
        internal IEnumerable<M2LabelPoint> labelPoints() => ALp.ToArray();
    }
}

namespace XX
{
    public partial class CsvReader
    {
        /// <summary>Steps to the next script line that holds a command (blank lines and "//" comments skipped); false at the end.</summary>
        public bool read()
        {
            while (++cur_line < Alines.Length)
            {
                Acell = Alines[cur_line].Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (Acell.Length > 0 && !Acell[0].StartsWith("//")) return true;
            }
            Acell = Array.Empty<string>();
            return false;
        }
    }
}

namespace PixelLiner.PixelLinerLib
{
    public partial class ByteArray { internal byte[] getBytes() => Abuf; }
}

namespace nel.title
{
    public partial class SceneTitleTemp : MonoBehaviour
    {
        public enum STATE { LOGO = 0, TITLE, TOP, ABOUTME, LOADING_GAME, GAME, WAIT_FOR_START_GAME_DESTROY, QUIT, TOP_LEVEL = TOP }
        public STATE state = STATE.LOGO;
        public Designer DsLang, DsLink;
        public TextRenderer TxOnePoint, TxVer;
        public MeshDrawer MdLogo;
        public string[] Atop_categ_keys = { "&&btn_new_game", "&&btn_continue", "&&btn_option", "&&btn_quit" };
        public BtnContainerRadio<aBtn> RTopCateg;
        /// <summary>The logo shows while the game loads its assets (its three asset groups, MTRX.loaded bits).</summary>
        public void Start() { initTitleLogo(); MTRX.loaded = 7; BGM.load("title", "bgm_title"); BGM.replace(0f, 0f); }

        /// <summary>Once the assets are loaded, the title reads the game's data and shows its top menu.</summary>
        public void Update()
        {
            if (state == STATE.LOGO)
            {
                if (!MTRX.prepared) return;
                GameScenes.LoadData();
                GameScenes.LoadTables();
                changeState(STATE.TITLE);
            }
            if (state == STATE.TITLE) { initTopCateg(); fineTexts(); changeState(STATE.TOP); }
            else if (state == STATE.QUIT) IN.quitGame();
            // The options screen ends its edit on cancel: its settings are kept and it closes.
            if (Cfg != null && !Cfg.runBoxDesignerEdit()) { Cfg.submitData(); Cfg.destruct(); Destroy(Cfg.DsFamily.gameObject); Cfg = null; }
            runIRD();
            BGM.runBGM(1f);
        }

        /// <summary>Starting a game loads the game scene beside the title, which waits for the started game to destroy it.</summary>
        public void changeState(STATE st)
        {
            if (st == STATE.GAME && state != STATE.WAIT_FOR_START_GAME_DESTROY) SceneManager.LoadScene("SceneGame", LoadSceneMode.Additive);
            state = st == STATE.GAME ? STATE.WAIT_FOR_START_GAME_DESTROY : st;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void initTitleLogo() { MdLogo = new MeshDrawer(); writeVersion(); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void initTopCateg()
        {
            RTopCateg = new BtnContainerRadio<aBtn>();
            foreach (string key in Atop_categ_keys) { aBtn B = new GameObject(key).AddComponent<aBtn>(); B.transform.SetParent(transform); B.title = key; RTopCateg.Add(B); }
            RTopCateg.addChangedFn(fnChangedTopCateg);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void fineTexts() => writeVersion();

        /// <summary>The logo and each text refresh write the version line.</summary>
        private void writeVersion()
        {
            if (TxVer == null) { TxVer = new GameObject("TxVer").AddComponent<TextRenderer>(); TxVer.transform.SetParent(transform); }
            TxVer.Txt("ver " + Application.version);
        }
        /// <summary>The language button: the next language family becomes current, the texts are read again and the title's
        /// texts refreshed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void languageShift()
        {
            TX.changeFamily(TX.AFamily[(TX.AFamily.IndexOf(TX.TxCon) + 1) % TX.AFamily.Count].key);
            TX.reloadTx();
            fineTexts();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool errorAnnounceBox(bool switch_to_top_state)
        {
            bool shown = XX.Logger.error_occur_path != null && XX.Logger.loaded_file_error_flag != XX.Logger.ERRORFLAG.NONE;
            if (switch_to_top_state && !shown) changeState(STATE.TOP);
            return shown;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public void runIRD() { if (state == STATE.TOP) errorAnnounceBox(false); }

        /// <summary>A top menu button chosen: new game, continue (slot 0), options, or quit; other keys are the loader's.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool fnChangedTopCateg(BtnContainerRadio<aBtn> _B, int pre_value, int cur_value)
        {
            string key = cur_value >= 0 ? _B.Get(cur_value)?.title : null;
            if (key == "&&btn_new_game" || key == "&&btn_continue")
            {
                COOK.load_file = key == "&&btn_continue" ? new SVD.sFile(0) : null;
                changeState(STATE.GAME);
            }
            else if (key == "&&btn_quit") changeState(STATE.QUIT);
            else if (key == "&&btn_option" && Cfg == null) openOptions();
            return true;
        }

        /// <summary>The options screen: the game's settings (UiCFG) in a box family of their own, run each frame while open.</summary>
        public UiCFG Cfg;
        private void openOptions()
        {
            UiBoxDesignerFamily Fam = IN.CreateGob(gameObject, "UiCFG").AddComponent<UiBoxDesignerFamily>();
            Cfg = new UiCFG(Fam, Fam.Create("main", 0f, 0f, 860f, 520f, 0, 30f), Fam.Create("desc", 0f, -300f, 860f, 120f, 0, 30f),
                IN.CreateGob(Fam.gameObject, "submit").AddComponent<Designer>(), true, false, null);
            Fam.activate();
        }
    }
}
