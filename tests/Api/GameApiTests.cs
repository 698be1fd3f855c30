/*
 * CLAPI.Game in the stand-in world that the game's new-game flow builds: each call does its work
 * on the world, and outside a world or with a bad argument each refuses as its comment says.
 */
using System;
using System.Linq;
using CradleLoader.API;
using evt;
using nel;
using Xunit;

namespace CradleLoader.Tests.Api
{
    /// <summary>
    /// Shares the live game with the other "live game" classes. Each test chooses its own starting
    /// point with ToTitle or EnterWorld.
    /// </summary>
    [Collection("live game")]
    public class GameApiTests
    {
        private readonly LiveGame game;

        public GameApiTests(LiveGame game) => this.game = game;

        /// <summary>
        /// At the title, calls that need a world return null or false without throwing. Bad
        /// arguments still throw there.
        /// </summary>
        [Fact]
        public void OutsideAWorldTheWorldCallsRefuseAndBadArgumentsThrow()
        {
            // Leaves any world, so each world call below finds no session.
            game.ToTitle();

            Assert.Null(CLAPI.Game.World.ChangeMap("forest"));
            Assert.False(CLAPI.Game.World.HasMap("forest"));
            Assert.False(CLAPI.Game.World.SetWeather((GameWeather)1));
            Assert.False(CLAPI.Game.World.SetDangerBonus(2));
            Assert.False(CLAPI.Game.World.SetDark(true));
            Assert.Null(CLAPI.Game.Inventory.Main);
            Assert.False(CLAPI.Game.Menu.Open());
            Assert.False(CLAPI.Game.Quests.Remove("cl_q"));
            Assert.False(CLAPI.Game.Save.RequestAutosave());
            Assert.False(CLAPI.Game.Enhancers.Obtain(new ENHA.Enhancer("cl_none", 1)));
            // Refused like the rest, because no world is active.
            Assert.False(CLAPI.Game.Battles.Open(new M2LpSummon { key = "cl_summon", Reader = EV.stack("cl_battle") }));
            Assert.False(CLAPI.Game.World.ReturnFromTemporary());
            // Ends the current game event before the argument checks.
            EV.evEnd();

            // A null or empty lookup key gives null instead of throwing.
            Assert.Null(CLAPI.Game.Items.Find(null));
            Assert.Null(CLAPI.Game.Stores.Find(""));
            Assert.Throws<ArgumentException>(() => CLAPI.Game.World.ChangeMap(""));
            Assert.Throws<ArgumentException>(() => CLAPI.Game.World.SetWeather((GameWeather)99));
            Assert.Throws<ArgumentOutOfRangeException>(() => CLAPI.Game.World.SetDangerBonus(-1));
            Assert.Throws<ArgumentOutOfRangeException>(() => CLAPI.Game.Economy.Add(GameCurrency.Gold, -1));
            // 256 is outside what SetStoryFlag accepts, so it throws instead of returning false.
            Assert.Throws<ArgumentOutOfRangeException>(() => CLAPI.Game.Progress.SetStoryFlag("cl_flag", 256));
            Assert.Throws<ArgumentException>(() => CLAPI.Game.Events.Start(""));
            Assert.Throws<ArgumentException>(() => CLAPI.Game.Quests.Remove(""));
            Assert.Throws<ArgumentException>(() => CLAPI.Game.Audio.Play(""));
            Assert.Throws<ArgumentException>(() => CLAPI.Game.Save.RequestAutosave((GameAutosaveMode)9));
            Assert.Throws<ArgumentNullException>(() => CLAPI.Game.Enhancers.IsObtained(null));
            Assert.Throws<ArgumentNullException>(() => CLAPI.Game.Skills.Obtain(null));
            Assert.Throws<ArgumentNullException>(() => CLAPI.Game.Battles.SetStaged(null));
            Assert.Throws<ArgumentNullException>(() => CLAPI.Game.Assets.WhenReady(null));
        }

        /// <summary>
        /// Each CLAPI.Game area does its work inside a world, and the changes are checked through
        /// the game's own state.
        /// </summary>
        [Fact]
        public void WorldMapNightWeatherItemsMoneyProgressInputMenuEventsAndAudioDoTheirWork()
        {
            game.EnterWorld();

            var cave = CLAPI.Game.World.ChangeMap("cave");
            // ChangeMap returns the new map, and the player stands on it.
            Assert.Equal(("cave", cave), (cave.key, GameBinding.Player.Mp));
            // Inside a world an unknown map throws, where at the title ChangeMap returned null.
            Assert.Throws<ArgumentException>(() => CLAPI.Game.World.ChangeMap("nowhere"));
            Assert.True(CLAPI.Game.World.SetDangerBonus(3));
            Assert.Equal(3f, CLAPI.Game.World.DangerLevel);
            Assert.True(CLAPI.Game.World.SetWeather((GameWeather)1));
            using (CLAPI.Game.World.OverrideWeather((GameWeather)2))
            {
                // While the scope lasts, the night's own shuffle and SetWeather leave it alone.
                GameBinding.Night.weatherShuffle();
                Assert.False(CLAPI.Game.World.SetWeather((GameWeather)3));
                Assert.True(CLAPI.Game.World.HasWeather((GameWeather)2));
            }
            // The weather the scope replaced is back.
            Assert.Equal((false, true), (CLAPI.Game.World.HasWeather((GameWeather)2), CLAPI.Game.World.HasWeather((GameWeather)1)));
            Assert.True(CLAPI.Game.World.SetWeather((GameWeather)1));
            Assert.True(CLAPI.Game.World.ClearWeather());
            Assert.False(CLAPI.Game.World.HasWeather((GameWeather)1));

            var apple = CLAPI.Game.Items.Find("fruit_apple");
            Assert.Equal("fruit_apple", apple.key);
            CLAPI.Game.Inventory.Main.Add(apple, 2, 0);
            Assert.Equal(2, CLAPI.Game.Inventory.Main.getCount(apple, -1));
            // With gold at g: Add(40) returns g+40. Spending g+41 fails and takes nothing.
            // Spending 40 brings it back to g.
            var gold = CLAPI.Game.Economy.GetAmount(GameCurrency.Gold);
            Assert.Equal(gold + 40, CLAPI.Game.Economy.Add(GameCurrency.Gold, 40));
            Assert.False(CLAPI.Game.Economy.Spend(GameCurrency.Gold, (int)gold + 41));
            Assert.True(CLAPI.Game.Economy.Spend(GameCurrency.Gold, 40));
            Assert.Equal(gold, CLAPI.Game.Economy.GetAmount(GameCurrency.Gold));

            // Defines the flag first; SetFlag only succeeds for a flag the game already knows.
            GF.Onamed_b["cl_flag"] = false;
            Assert.True(CLAPI.Game.Progress.SetFlag("cl_flag", true));
            Assert.True(CLAPI.Game.Progress.GetFlag("cl_flag"));
            Assert.False(CLAPI.Game.Progress.SetFlag("cl_undefined", true));
            Assert.True(CLAPI.Game.Progress.SetStoryFlag("cl_story", 5));
            Assert.Equal(5, CLAPI.Game.Progress.GetStoryFlag("cl_story"));
            Assert.True(CLAPI.Game.Progress.SetMainProgress(2));
            Assert.False(CLAPI.Game.Progress.SetMainProgress(-1));
            // Registers the store straight in the game's table so Find can return the same object.
            StoreManager.OStore["cl_shop"] = new StoreManager("cl_shop");
            Assert.Same(StoreManager.OStore["cl_shop"], CLAPI.Game.Stores.Find("cl_shop"));
            Assert.Null(CLAPI.Game.Stores.Find("cl_unknown"));

            // A move value of 3 to the right reads as held and just pressed, and Direction gives
            // the unit vector (1, 0).
            XX.IN.KA.mvRA = 3f;
            XX.IN.KA.updatePressing();
            Assert.True(CLAPI.Game.Input.IsHeld(GameInputAction.Right));
            Assert.True(CLAPI.Game.Input.WasPressed(GameInputAction.Right, 5));
            Assert.Equal(new UnityEngine.Vector2(1f, 0f), CLAPI.Game.Input.Direction);
            XX.IN.KA.mvRA = 0f;
            XX.IN.KA.updatePressing();
            Assert.False(CLAPI.Game.Input.IsHeld(GameInputAction.Right));

            Assert.True(CLAPI.Game.Menu.Open());
            game.Frames(1);
            Assert.Same(GameBinding.Menu, CLAPI.Game.Menu.Current);
            // A cancel press closes the open menu within one frame.
            XX.IN.cancel_pd = true;
            game.Frames(1);
            Assert.False(CLAPI.Game.Menu.IsOpen);
            // One cancel closes one window: the menu opened next stays open until a cancel of its own.
            Assert.True(CLAPI.Game.Menu.Open());
            game.Frames(2);
            Assert.True(CLAPI.Game.Menu.IsOpen);
            // Closes the second menu before the event starts.
            XX.IN.cancel_pd = true;
            game.Frames(1);
            var reader = CLAPI.Game.Events.Start("cl_event");
            // The event is active as soon as Start returns and has ended one frame later.
            Assert.True(reader.isActive());
            game.Frames(1);
            Assert.False(reader.isActive());

            var sound = CLAPI.Game.Audio.Play("se_cl", true);
            Assert.True(CLAPI.Game.Audio.Stop(sound));
            // A sound is stopped only once; stopping it again returns false.
            Assert.False(CLAPI.Game.Audio.Stop(sound));
            Assert.True(CLAPI.Game.Audio.Bgm.Load("field", "bgm_cl"));
            Assert.True(CLAPI.Game.Audio.Bgm.Play());
            Assert.Equal(("bgm_cl", true), (CLAPI.Game.Audio.Bgm.CurrentTrack.Cue, CLAPI.Game.Audio.Bgm.IsPlaying));
            Assert.True(CLAPI.Game.Audio.Bgm.Stop());
            Assert.False(CLAPI.Game.Audio.Bgm.IsPlaying);

            var ran = 0;
            CLAPI.Game.Assets.WhenReady(() => ran++);
            // Assets are already ready, so WhenReady runs the callback at once.
            Assert.Equal((true, 1), (CLAPI.Game.Assets.IsReady, ran));
            var language = XX.TX.TxCon;
            // Adds the "en" and "_" language families if the shared game lacks them, so
            // changeFamily("_") can switch to "_".
            foreach (var family in new[] { "en", "_" })
                if (XX.TX.getFamilyByName(family) == null) XX.TX.AFamily.Add(new XX.TX.TXFamily(family));
            XX.TX.changeFamily("_");
            Assert.Equal("_", CLAPI.Game.Localization.CurrentLocale);
            // The shared game goes back to the language it had.
            XX.TX.TxCon = language;
        }

        /// <summary>
        /// Battles, enhancers, skills and autosave in a world, then a temporary world that saves
        /// nothing and returns to the title.
        /// </summary>
        [Fact]
        public void BattlesEnhancersSkillsSaveAndTheTemporaryWorldDoTheirWork()
        {
            game.EnterWorld();

            var point = new M2LpSummon { key = "cl_summon", Mp = CLAPI.Game.World.CurrentMap, Reader = EV.stack("cl_battle") };
            // Marks the point for a quiet victory, which the BattleWon handler reads back as
            // Quiet.
            CLAPI.Game.Battles.SetQuietVictory(point);
            var quiet = (bool?)null;
            void OnWon(object sender, BattleWonEventArgs e) => quiet = e.Quiet;
            CLAPI.Game.Callbacks.BattleWon += OnWon;
            try
            {
                Assert.True(CLAPI.Game.Battles.Open(point, spawnEnemies: false));
                Assert.Equal((point, true, true), (CLAPI.Game.Battles.Current, CLAPI.Game.Battles.IsStaged(point), CLAPI.Game.Battles.IsQuietVictory(point)));
                // A second battle is refused while one is open.
                Assert.False(CLAPI.Game.Battles.Open(new M2LpSummon { key = "cl_other", Reader = point.Reader }));
                Assert.True(CLAPI.Game.Battles.Close());
            }
            finally { CLAPI.Game.Callbacks.BattleWon -= OnWon; }
            Assert.Equal(true, quiet);
            Assert.Null(CLAPI.Game.Battles.Current);
            game.Frames(1);
            // A move to a different map drops the point's staging.
            CLAPI.Game.World.ChangeMap(CLAPI.Game.World.CurrentMap.key == "town" ? "forest" : "town");
            Assert.False(CLAPI.Game.Battles.IsStaged(point));

            // Creates the slot item and the "hp" enhancer only if the shared game does not have
            // them yet.
            if (NelItem.GetById("enhancer_slot") == null) NelItem.CreateItemEntry("enhancer_slot", new NelItem("enhancer_slot", 0, 0, 99), 900, false);
            if (ENHA.Get("hp") == null) ENHA.AEh.Add(new ENHA.Enhancer("hp", 1));
            var enhancer = ENHA.Get("hp");
            var slots = CLAPI.Game.Enhancers.SlotCapacity;
            GameBinding.PreciousStorage.Add(NelItem.GetById("enhancer_slot"), 2, 0);
            // Two enhancer_slot items in precious storage raise the capacity by two.
            Assert.Equal(slots + 2, CLAPI.Game.Enhancers.SlotCapacity);
            Assert.True(CLAPI.Game.Enhancers.Obtain(enhancer));
            // Obtaining an enhancer already held returns false.
            Assert.False(CLAPI.Game.Enhancers.Obtain(enhancer));
            Assert.Equal(GameEnhancerActivationStatus.Inactive, CLAPI.Game.Enhancers.GetActivationStatus(enhancer));
            Assert.Equal(GameEnhancerActivationStatus.Active, CLAPI.Game.Enhancers.SetActive(enhancer, true));
            Assert.True(CLAPI.Game.Enhancers.IsActive(enhancer));
            Assert.True(CLAPI.Game.Enhancers.Revoke(enhancer));
            Assert.Equal(GameEnhancerActivationStatus.NotObtained, CLAPI.Game.Enhancers.GetActivationStatus(enhancer));

            var skills = SkillManager.getSkillDictionary();
            // Adds a test skill to the game's dictionary if it is missing.
            if (!skills.ContainsKey("cl_skill")) skills["cl_skill"] = new PrSkill("cl_skill", 900);
            var skill = CLAPI.Game.Skills.Find("cl_skill");
            Assert.Contains(skill, CLAPI.Game.Skills.GetAll());
            Assert.True(CLAPI.Game.Skills.Obtain(skill, enable: false));
            Assert.Equal((true, false), (CLAPI.Game.Skills.IsObtained(skill), skill.enabled));
            Assert.True(CLAPI.Game.Skills.SetEnabled(skill, true));
            // Enabling a skill that is already enabled returns false.
            Assert.False(CLAPI.Game.Skills.SetEnabled(skill, true));
            Assert.True(CLAPI.Game.Skills.Revoke(skill));
            Assert.False(CLAPI.Game.Skills.IsObtained(skill));

            Assert.True(CLAPI.Game.Save.RequestAutosave(GameAutosaveMode.Force));

            // A temporary world: a new game at the chosen map that saves nothing, and back to the title.
            game.ToTitle();
            Assert.True(CLAPI.Game.World.TryStartTemporary("cave"));
            game.Until(() => GameBinding.Player?.Mp != null && GameBinding.Player.Mp == GameBinding.CurrentMap, "the temporary world");
            Assert.Equal((true, "cave"), (CLAPI.Game.World.IsTemporary, CLAPI.Game.World.CurrentMap.key));
            // A temporary world is already running, so a second start is refused.
            Assert.False(CLAPI.Game.World.TryStartTemporary());
            // Autosave is refused in a temporary world, even in Force mode.
            Assert.False(CLAPI.Game.Save.RequestAutosave(GameAutosaveMode.Force));
            Assert.True(CLAPI.Game.World.ReturnFromTemporary());
            // Waits for the title's TOP state with no world active.
            game.Until(() => LiveGame.Title is { state: nel.title.SceneTitleTemp.STATE.TOP } && !GameSessionRuntime.IsWorldActive, "the title after the temporary world");
            Assert.False(CLAPI.Game.World.IsTemporary);
        }
    }
}
