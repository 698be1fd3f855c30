/*
 * The game callbacks (CLAPI.Game.Callbacks), each raised by its game action in the stand-in world,
 * grouped by area; every one of the 55 is reached by some action here. A new game and a save load
 * rebuild the world's state without raising anything for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CradleLoader.API;
using evt;
using nel;
using Xunit;

namespace CradleLoader.Tests.Api
{
    [Collection("live game")]
    public class GameCallbacksTests
    {
        /// <summary>
        /// The shared fixture; each test first moves it to a known point (the title or a fresh
        /// world) because earlier tests leave it changed.
        /// </summary>
        private readonly LiveGame game;

        /// <summary>
        /// xUnit passes in the collection's single LiveGame instance.
        /// </summary>
        public GameCallbacksTests(LiveGame game) => this.game = game;

        /// <summary>Every CLAPI.Game.Callbacks event, recorded in the order raised while the recorder lives.</summary>
        internal sealed class Recorder : IDisposable
        {
            /// <summary>
            /// Each handler is kept with its event so Dispose can remove exactly the delegate that
            /// was added; the events are static, so a recorder left subscribed would keep
            /// collecting raises from later tests.
            /// </summary>
            private readonly List<(EventInfo Event, Delegate Handler)> subscribed = new List<(EventInfo, Delegate)>();
            /// <summary>
            /// Handlers append here in the order the events are raised; tests clear it between
            /// steps so each check sees only its own step.
            /// </summary>
            public List<(string Name, object Args)> Raised { get; } = new List<(string, object)>();

            public Recorder()
            {
                // The events are static, which is why AddEventHandler and RemoveEventHandler are
                // given a null target.
                foreach (var info in typeof(CLAPI.Game.Callbacks).GetEvents(BindingFlags.Public | BindingFlags.Static))
                {
                    // This relies on every callback's handler type having exactly one generic
                    // argument, its args type, which then closes Sink.On<T> so the created
                    // delegate matches the event's signature.
                    var args = info.EventHandlerType.GetGenericArguments()[0];
                    var name = info.Name;
                    // The handler only sees sender and args, so a Sink instance carries the
                    // event's name and is bound as the delegate's target.
                    var handler = Delegate.CreateDelegate(info.EventHandlerType, new Sink(this, name), typeof(Sink).GetMethod(nameof(Sink.On)).MakeGenericMethod(args));
                    info.AddEventHandler(null, handler);
                    subscribed.Add((info, handler));
                }
            }

            /// <summary>
            /// The number of events found and subscribed by reflection.
            /// </summary>
            public int Count => subscribed.Count;
            public IEnumerable<string> Names => Raised.Select(r => r.Name);
            /// <summary>
            /// Enumerable.Last with a predicate throws when nothing matches, so reading an event's
            /// args here also asserts that the event was raised at least once; the cast to T fails
            /// if the args type differs.
            /// </summary>
            public T Last<T>(string name) => (T)Raised.Last(r => r.Name == name).Args;

            private sealed class Sink
            {
                private readonly Recorder recorder;
                private readonly string name;
                public Sink(Recorder recorder, string name) { this.recorder = recorder; this.name = name; }
                /// <summary>
                /// The sender is dropped; only the name and args are recorded.
                /// </summary>
                public void On<T>(object sender, T args) => recorder.Raised.Add((name, args));
            }

            public void Dispose()
            {
                // Runs at the end of each test through `using var`, unsubscribing every handler
                // added in the constructor.
                foreach (var (info, handler) in subscribed) info.RemoveEventHandler(null, handler);
            }
        }

        // Raises only what these actions change, in this order, then forgets it.
        private static void Expect(Recorder rec, params string[] names)
        {
            // Assert.Equal on sequences compares count and order, so one extra, missing or
            // reordered raise fails the step; the list is then cleared for the next step.
            Assert.Equal(names, rec.Names);
            rec.Raised.Clear();
        }

        /// <summary>
        /// Tests in the "live game" collection share one LiveGame fixture, and xUnit runs them one
        /// after another, so a map, money, language or night level left by one test is what the
        /// next one starts from.
        /// </summary>
        [Fact]
        public void MapSaveAndWorldCallbacksFollowTheWorldAndARebuildRaisesNothingElse()
        {
            game.ToTitle();
            // Title then world gives a fresh world whatever the previous test left; the recorder
            // is made afterwards, so entering the world is not recorded.
            game.EnterWorld();
            using var rec = new Recorder();
            // Captured before the change so it can be checked as the MapChanged event's Previous.
            var town = CLAPI.Game.World.CurrentMap;

            var forest = CLAPI.Game.World.ChangeMap("forest");
            // One frame passes before the list is checked.
            game.Frames(1);
            Assert.Equal((town, forest), (rec.Last<MapChangedEventArgs>("MapChanged").Previous, rec.Last<MapChangedEventArgs>("MapChanged").Current));
            Assert.Same(forest, rec.Last<MapEventArgs>("PlayerMapReady").Map);
            Expect(rec, "MapActionClosed", "MapClosed", "MapChanged", "BgmChanged", "MapActionInitialized", "PlayerMapReady");

            CLAPI.Game.Economy.Add(GameCurrency.Gold, 70);
            CLAPI.Game.Inventory.Main.Add(CLAPI.Game.Items.Find("fruit_apple"), 2, 0);
            // Drops the MoneyChanged and ItemAdded raised by the setup above so only the save's
            // own events are compared.
            rec.Raised.Clear();
            Assert.True(CLAPI.Game.Save.RequestAutosave(GameAutosaveMode.Force));
            Expect(rec, "SaveWritten", "AutosaveCompleted");

            // Loading the save and starting a new game reset money, items, quests, skills and
            // enhancers inside their rebuild windows: only the world and its first map are told.
            game.ToTitle();
            // Leaving for the title ends the world and closes the current map.
            Expect(rec, "WorldEnded", "MapActionClosed", "MapClosed", "BgmChanged");
            // Loads slot 0, the save just written by the forced autosave.
            Continue();
            Rebuilt(rec);
            Assert.True(rec.Last<WorldStartedEventArgs>("WorldStarted").FromSave);
            // 70 gold comes back from the save, yet Rebuilt has already shown that no MoneyChanged
            // was raised for it.
            Assert.Equal(70u, CLAPI.Game.Economy.GetAmount(GameCurrency.Gold));
            game.ToTitle();
            rec.Raised.Clear();
            game.EnterWorld();
            Rebuilt(rec);
            // A new game starts at 0 gold, again without any reset callback.
            Assert.Equal(0u, CLAPI.Game.Economy.GetAmount(GameCurrency.Gold));

            // The real save's bytes are kept so the file can be put back after it is overwritten
            // with text that cannot load.
            var save = File.ReadAllBytes(SaveFile);
            File.WriteAllText(SaveFile, "not a save");
            game.ToTitle();
            rec.Raised.Clear();
            Continue();
            File.WriteAllBytes(SaveFile, save);
            // Slot 0 is the slot of save00.dat.
            Assert.Equal(0, rec.Last<SaveFailedEventArgs>("SaveFailed").Slot);
        }

        // Up to WorldStarted only the first map is told (mods may act on the world once it started).
        private static void Rebuilt(Recorder rec)
        {
            // Only the first four raises are fixed here; anything after WorldStarted is not
            // constrained by this check.
            Assert.Equal(new[] { "MapChanged", "BgmChanged", "MapActionInitialized", "WorldStarted" }, rec.Names.Take(4));
            // Checked across the whole recorded list, not just its first four entries.
            Assert.DoesNotContain(rec.Names, n => n is "MoneyChanged" or "StorageCleared" or "ItemRemoved" or "QuestRemoved" or "SkillChanged" or "EnhancerChanged");
        }

        /// <summary>
        /// The slot-0 save under the game folder.
        /// </summary>
        private string SaveFile => Path.Combine(game.Root, "save", "save00.dat");

        // The title's "continue": the save in slot 0.
        private void Continue()
        {
            var menu = LiveGame.Title.RTopCateg;
            // The continue entry is found by its title rather than a fixed index; First throws if
            // no entry has that title.
            menu.setValue(Enumerable.Range(0, menu.Length).First(i => menu.Get(i).title == "&&btn_continue"));
            // Waits until a world is active and the player is on the current map.
            game.Until(() => GameSessionRuntime.IsWorldActive && GameBinding.Player?.Mp == GameBinding.CurrentMap, "a loaded world");
        }

        [Fact]
        public void ItemAndMoneyCallbacksCarryTheirStorageItemCountAndGrade()
        {
            game.EnterWorld();
            using var rec = new Recorder();
            var apple = CLAPI.Game.Items.Find("fruit_apple");
            var inventory = CLAPI.Game.Inventory.Main;

            inventory.Add(apple, 3, 2);
            var added = rec.Last<InventoryChangedEventArgs>("ItemAdded");
            // Adding 3 apples at grade 2 reports exactly those values and the storage they went
            // into.
            Assert.Equal((inventory, apple, 3, 2), (added.Storage, added.Item, added.Count, added.Grade));
            Expect(rec, "ItemAdded");
            inventory.Reduce(apple, 1, 2);
            // Reducing by 1 at grade 2 reports a count of 1.
            Assert.Equal(1, rec.Last<InventoryChangedEventArgs>("ItemRemoved").Count);
            Expect(rec, "ItemRemoved");
            GameBinding.ItemManager.getItem(apple, 2, 1);
            Assert.Equal((apple, 2, 1), (rec.Last<ItemObtainedEventArgs>("ItemObtained").Item, rec.Last<ItemObtainedEventArgs>("ItemObtained").Count, rec.Last<ItemObtainedEventArgs>("ItemObtained").Grade));
            // Obtaining through the item manager adds to a storage first, then reports the obtain.
            Expect(rec, "ItemAdded", "ItemObtained");
            GameBinding.ItemManager.dropManual(apple, 1, 0, 3f, 4f);
            // Dropping one apple at (3, 4) raises only DropCreated.
            Expect(rec, "DropCreated");
            apple.Use(GameBinding.Player, inventory, 2, GameBinding.Player);
            Expect(rec, "ItemUsed");
            var box = new ItemStorage("box", 8);
            // Moves the inventory's items into the new box.
            inventory.tranferItems(box);
            Assert.Same(box, rec.Last<ItemsTransferredEventArgs>("ItemsTransferred").Destination);
            box.clearAllItems(8);
            Assert.Same(box, rec.Last<StorageClearedEventArgs>("StorageCleared").Storage);
            // Transferring and clearing may raise other item events too; they are not compared.
            rec.Raised.Clear();

            CLAPI.Game.Economy.Add(GameCurrency.Gold, 30);
            Assert.True(CLAPI.Game.Economy.Spend(GameCurrency.Gold, 10));
            var spent = rec.Last<MoneyChangedEventArgs>("MoneyChanged");
            // Two raises follow, one per call; the last is the spend, so Previous − Current is 10
            // whatever the gold was before (e.g. 30 → 20).
            Assert.Equal((GameCurrency.Gold, 10u), (spent.Currency, spent.Previous - spent.Current));
            Expect(rec, "MoneyChanged", "MoneyChanged");
        }

        [Fact]
        public void StoryQuestMenuLocaleAndInputCallbacks()
        {
            game.EnterWorld();
            using var rec = new Recorder();
            var quests = GameBinding.Quests;
            // A quest put straight into the tracker; the steps below show that updating it to 3
            // completes it.
            quests.OQuest["cl_q"] = new QuestTracker.Quest("cl_q", 3);

            quests.updateQuest("cl_q", 1);
            Expect(rec, "QuestUpdated", "QuestStarted", "FocusedQuestChanged");
            quests.updateQuest("cl_q", 3);
            Expect(rec, "QuestUpdated", "QuestCompleted", "FocusedQuestChanged");
            // Removing it returns true and raises only QuestRemoved.
            Assert.True(CLAPI.Game.Quests.Remove("cl_q", true));
            Expect(rec, "QuestRemoved");

            CLAPI.Game.Progress.SetStoryFlag("cl_flag", 3);
            Expect(rec, "StoryFlagChanged");
            CLAPI.Game.Events.Start("cl_event");
            game.Frames(1);
            // After one frame both the event's opening and its closing have been raised.
            Expect(rec, "EventOpened", "EventClosed");
            Assert.True(CLAPI.Game.Menu.Open());
            game.Frames(1);
            XX.IN.cancel_pd = true;
            // Setting the cancel flag for one frame closes the menu; it is reset afterwards so it
            // does not stay pressed.
            game.Frames(1);
            XX.IN.cancel_pd = false;
            Expect(rec, "GameMenuOpened", "GameMenuClosed");

            // The current language is kept so it can be restored at the end of the test.
            var language = XX.TX.TxCon;
            foreach (var family in new[] { "en", "_" })
                if (XX.TX.getFamilyByName(family) == null) XX.TX.AFamily.Add(new XX.TX.TXFamily(family));
            XX.TX.changeFamily("en");
            // The switch to "en" gives the change under test a known Previous; its own raise is
            // dropped here.
            rec.Raised.Clear();
            XX.TX.changeFamily("_");
            Assert.Equal(("en", "_"), (rec.Last<LocaleChangedEventArgs>("LocaleChanged").Previous, rec.Last<LocaleChangedEventArgs>("LocaleChanged").Current));
            Expect(rec, "LocaleChanged");
            // The shared game goes back to the language it had.
            XX.TX.TxCon = language;

            XX.IN.KA.mvLA = 1f;
            XX.IN.KA.updatePressing();
            XX.IN.KA.mvLA = 0f;
            // Setting the value and updating, then clearing it and updating again, gives one press
            // and one release, read as Left.
            XX.IN.KA.updatePressing();
            Assert.Equal(GameInputAction.Left, rec.Last<ActionPressedEventArgs>("ActionPressed").Action);
            Expect(rec, "ActionPressed", "ActionReleased");
        }

        [Fact]
        public void NightWeatherAndAudioCallbacks()
        {
            game.EnterWorld();
            using var rec = new Recorder();

            GameBinding.Night.changeTo(2);
            Assert.True(rec.Last<DayNightChangedEventArgs>("DayNightChanged").IsNight);
            // Changing the night level to 2 raises the three changes in this order.
            Expect(rec, "DayNightChanged", "NightLevelChanged", "DangerLevelChanged");
            Assert.True(CLAPI.Game.World.SetWeather((GameWeather)1));
            Expect(rec, "WeatherChanged");
            GameBinding.Night.changeTo(0);
            // The level goes back to 0 so later tests do not start at night; the raises from that
            // change are dropped.
            rec.Raised.Clear();

            CLAPI.Game.Audio.Play("se_cl");
            Assert.Equal("se_cl", rec.Last<SoundPlayedEventArgs>("SoundPlayed").Cue);
            Assert.True(CLAPI.Game.Audio.Bgm.Replace("field", "bgm_cl", true));
            Assert.Equal("bgm_cl", rec.Last<BgmChangedEventArgs>("BgmChanged").Current.Cue);
            Assert.True(CLAPI.Game.Audio.Bgm.Stop());
            game.Frames(1);
            // BgmPlaybackChanged is read after one frame following the stop.
            Assert.False(rec.Last<BgmPlaybackChangedEventArgs>("BgmPlaybackChanged").IsPlaying);
            XX.SND.bgm_volume = 40;
            // Setting the volume field raises the change directly.
            Assert.Equal(40, rec.Last<VolumeChangedEventArgs>("VolumeChanged").Current);
        }

        [Fact]
        public void CombatActorBattleEnhancerAndSkillCallbacks()
        {
            game.EnterWorld();
            // The enemy taken further down must be on the current map; First throws if the forest
            // has none.
            CLAPI.Game.World.ChangeMap("forest");
            game.Frames(1);
            // An enhancer and a skill for the game's data.
            if (ENHA.Get("hp") == null) ENHA.AEh.Add(new ENHA.Enhancer("hp", 1));
            var skills = SkillManager.getSkillDictionary();
            if (!skills.ContainsKey("cl_skill")) skills["cl_skill"] = new PrSkill("cl_skill", 900);
            var enhancer = ENHA.Get("hp");
            // Made after the setup so map and data changes are not recorded.
            using var rec = new Recorder();
            var player = GameBinding.Player;
            var hit = m2d.HITTYPE.UNKNOWN;

            player.applyDamage(new NelAttackInfo { hpdmg0 = 4 }, ref hit, false);
            Assert.Equal(4, rec.Last<DamageAppliedEventArgs>("DamageApplied").Hp);
            // An HP hit of 4 raises the HP-specific event before the general one.
            Expect(rec, "HpDamageApplied", "DamageApplied");
            player.applyMpDamage(3);
            player.cureHp(2);
            player.addKnockbackVelocity(2f, null, null, default);
            Expect(rec, "MpDamageApplied", "RecoveryApplied", "KnockbackApplied");
            player.Ser.Add(m2d.SER.NONE);
            player.Ser.Add(m2d.SER.NONE);
            player.Ser.removeBit(m2d.SER.NONE);
            // Adding the same status twice makes the second add a refresh, not a second add.
            Expect(rec, "StatusAdded", "StatusRefreshed", "StatusRemoved");
            player.changeState(PR.STATE.DAMAGE);
            Expect(rec, "PlayerStateChanged");
            player.applyHpDamage(9999);
            player.recoverFromGameOver();
            // 9999 damage is enough to kill the player; recovering from game over then changes
            // state and revives.
            Expect(rec, "HpDamageApplied", "PlayerDied", "PlayerStateChanged", "PlayerRevived");

            var enemy = CLAPI.Game.World.CurrentMap.getVectorMover().OfType<NelEnemy>().First();
            enemy.changeState(NelEnemy.STATE.WALK);
            enemy.changeStateToDie();
            Assert.Same(enemy, rec.Last<EnemyDiedEventArgs>("EnemyDied").Enemy);
            // Two state changes: the walk, then the change to dying, before EnemyDied.
            Expect(rec, "EnemyStateChanged", "EnemyStateChanged", "EnemyDied");

            var point = new M2LpSummon { key = "summon_cl", Reader = EV.stack("cl_battle") };
            Assert.True(CLAPI.Game.Battles.Open(point));
            Assert.True(CLAPI.Game.Battles.Close());
            Assert.Same(point, rec.Last<BattleWonEventArgs>("BattleWon").Point);
            // Opening and then closing the battle at this point counts as won.
            Expect(rec, "BattleWon");

            // The watches announce a change of what they have seen before: obtaining records, revoking is told.
            Assert.True(CLAPI.Game.Enhancers.Obtain(enhancer));
            Assert.True(CLAPI.Game.Enhancers.Revoke(enhancer));
            var enhancerChange = rec.Last<EnhancerChangedEventArgs>("EnhancerChanged");
            // After obtaining and revoking, the last change reports it was obtained before and is
            // not now.
            Assert.Equal((enhancer, true, false), (enhancerChange.Enhancer, enhancerChange.WasObtained, enhancerChange.Obtained));
            Assert.True(CLAPI.Game.Skills.Obtain(skills["cl_skill"]));
            Assert.True(CLAPI.Game.Skills.Revoke(skills["cl_skill"]));
            var skillChange = rec.Last<SkillChangedEventArgs>("SkillChanged");
            Assert.Equal((skills["cl_skill"], true, false), (skillChange.Skill, skillChange.WasObtained, skillChange.Obtained));
        }
    }
}
