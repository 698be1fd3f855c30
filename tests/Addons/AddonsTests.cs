/*
 * The sample mod's add-on documents (Package/Data/Addons/*.citem, *.cskill) in the booted game:
 * each item kind a game item with its name, icon, price, stack limit and category; a food eaten, a
 * grenade thrown and a staff equipped through the game's own calls reach the mod's callbacks; a
 * chest used gives a prize drawn by weight and a plain item used heals and calls OnUse;
 * add-on ids resolve in "give" and Game.Items.Find; skills learned, turned on and triggered by
 * their keys, and kept out of the game's skill save; plugins (*.cplugin) are enhancers taking
 * their Cost in slots; using up a skill's owner item learns it as a game skill; the add-on state
 * is cleared by a new game and comes back with its save.
 */
using System;
using System.Linq;
using System.Reflection;
using CradleLoader.API;
using CradleLoader.Addons;
using CradleLoader.Addons.Runtime;
using CradleLoader.Errors;
using nel;
using PixelLiner.PixelLinerLib;
using UnityEngine;
using XX;
using Xunit;

namespace CradleLoader.Tests.Addons
{
    /// <summary>
    /// xUnit injects one LiveGame into every test class of this collection and runs their tests one
    /// at a time, so inventory, learned skills, plugins and the current world left by one test
    /// carry into the next.
    /// </summary>
    [Collection("live game")]
    public class AddonsTests
    {
        private readonly LiveGame game;

        public AddonsTests(LiveGame game) => this.game = game;

        /// <summary>
        /// Looks a type up by full name across the assemblies of the package with Id "sample";
        /// Single throws unless exactly one such package is loaded, and First throws when no
        /// assembly holds the type.
        /// </summary>
        private static Type SampleType(string name)
            => CLAPI.Modules.Packages.Single(p => p.Id == "sample").Assemblies.Select(a => a.GetType(name)).First(t => t != null);

        /// <summary>
        /// Reads a public static field of a sample-mod type by reflection; the tests read the
        /// counters and last arguments the mod's callbacks leave there, before and after an action.
        /// A missing or non-public field makes GetField return null and the GetValue call throw.
        /// </summary>
        private static T Field<T>(string type, string name) => (T)SampleType(type).GetField(name).GetValue(null);

        [Fact]
        public void EveryItemKindBecomesAGameItemAndAddonIdsResolve()
        {
            // A world stands on the game's loaded data, add-on items included.
            game.EnterWorld();
            // Ordinal sorting puts the upper-case "SampleMod." ids before the lower-case "sample."
            // ones; broken.citem has no entry in the list and is reported in the error log
            // instead.
            Assert.Equal(new[] { "SampleMod.Bomb", "SampleMod.Cake", "SampleMod.Potion", "sample.berry", "sample.box", "sample.crate", "sample.wand" },
                CLAddonsAPI.Catalog.Items.Select(i => i.Item.Id).OrderBy(id => id, StringComparer.Ordinal));
            Assert.Contains(ErrorLog.Entries, e => e.Message.Contains("broken.citem of sample was not loaded"));

            // Add-on items are registered in the game under their add-on id with the prefix
            // cl_item_.
            var berry = NelItem.GetById("cl_item_sample.berry");
            Assert.Equal((35, 9, NelItem.CATEG.TOOL), (berry.price, berry.stock, berry.category));
            Assert.Equal(new Color32(0x20, 0x50, 0xA0, 0xFF), berry.SpecificColor);
            Assert.Equal(1, berry.specific_icon_id);
            // Checked by reference: frame 1 of the item icon atlas must be the very frame named
            // itemrow_category.1, the one specific_icon_id 1 points at.
            Assert.Same(MTR.AItemIcon.getFrame(1), MTRX.getPF("itemrow_category.1"));
            var box = NelItem.GetById("cl_item_sample.box");
            Assert.Equal((50, 2), (box.price, box.stock));
            Assert.Equal(NelItem.CATEG.FOOD_EATTABLE, NelItem.GetById("cl_item_SampleMod.Cake").category);
            Assert.Equal(900, NelItem.GetById("cl_item_sample.wand").price);

            // Game.Items.Find takes the bare add-on id, without the cl_item_ prefix, and must
            // return the same NelItem instance; the console give command takes it the same way.
            Assert.Same(berry, CLAPI.Game.Items.Find("sample.berry"));
            Assert.Contains("Got 2×", game.Console("give sample.berry 2"));
            Assert.Equal(2, GameBinding.Inventory.getCount(berry));
        }

        [Fact]
        public void FoodEatenByThePlayerFillsTheStomachAndCallsOnEat()
        {
            game.EnterWorld();
            var cake = NelItem.GetById("cl_item_SampleMod.Cake");
            var stomach = GameBinding.ItemManager.StmNoel;
            // The counter and the stomach cost are read first so the asserts check only the
            // change, since the shared game may already have eaten a cake.
            var before = (Field<int>("SampleMod.Cake", "Eaten"), stomach.cost);

            // Goes through the stomach's own addEffect with the cake's dish, so OnEat has to be
            // reached from the game's eating path and not from a menu.
            stomach.addEffect(cake.RecipeInfo.Dish, true, true, true);

            Assert.Equal(before.cost + 12, stomach.cost);
            Assert.Equal(new Vector2(0.4f, 1f), cake.RecipeInfo.Dish.OEffect[RPI_EFFECT.MAXHP]);
            Assert.Equal(new Vector2(-0.1f, 1f), cake.RecipeInfo.Dish.OEffect[RPI_EFFECT.ATK]);
            Assert.Equal(before.Item1 + 1, Field<int>("SampleMod.Cake", "Eaten"));
            var eaten = Field<IFoodEaten>("SampleMod.Cake", "Last");
            Assert.Equal(("SampleMod.Cake", false), (eaten.ItemId, eaten.Drink));
        }

        [Fact]
        public void GrenadeExplodesWithItsKindDamageAndColourAndCallsOnExplodeOnce()
        {
            game.EnterWorld();
            var before = Field<int>("SampleMod.Bomb", "Explosions");

            // Builds the magic the game makes for a bomb item, thrown at grade 2.
            var mg = M2PrSkill.CreateMagicForItemBomb(GameBinding.Player, NelItem.GetById("cl_item_SampleMod.Bomb"), 2);

            Assert.Equal((MGKIND.BOMB_MAGIC, 200, 10, 3f), (mg.kind, mg.Atk0.hpdmg0, mg.Atk0.mpdmg0, mg.Mn._1.thick));
            // A fresh drawer is used, and its own stroke colour is kept so it can be compared
            // after drawing.
            var bomb = new MgItemBomb();
            var own = bomb.col_stroke_add0;
            bomb.draw(mg, 1f);
            // The add-on colour must show in drawn_stroke_add0 while col_stroke_add0 stays the
            // value it had before draw.
            Assert.Equal((0xFFFF8000u, own), (bomb.drawn_stroke_add0, bomb.col_stroke_add0));
            // Over 120 frames the counter must rise by exactly one, not once per frame after the
            // explosion.
            for (var frame = 0; frame < 120; frame++) bomb.run(mg, 1f);
            Assert.Equal(before + 1, Field<int>("SampleMod.Bomb", "Explosions"));
            var explosion = Field<IGrenadeExplosion>("SampleMod.Bomb", "Last");
            // The grade given at creation and the radius of 3 must reach the callback.
            Assert.Equal(("SampleMod.Bomb", 2, 3f), (explosion.ItemId, explosion.Grade, explosion.Radius));
        }

        [Fact]
        public void PlainItemUsedHealsByItsGradeAndCallsOnUse()
        {
            game.EnterWorld();
            var player = GameBinding.Player;
            var used = Field<int>("SampleMod.Potion", "Used");
            // The items command searches by text and prints add-on id, game key and name,
            // separated by two spaces.
            Assert.Contains("SampleMod.Potion  (cl_item_SampleMod.Potion)  Sample potion", game.Console("items potion"));
            (player.hp, player.mp) = (50, 50);
            player.Ser.Add(m2d.SER.POISON);

            // A use the game turns down (no one to use it on) has no effect and no callback.
            Assert.Equal(0, NelItem.GetById("cl_item_SampleMod.Potion").Use(null, GameBinding.Inventory, 2, null));
            Assert.Equal((50, 50, used), (player.hp, player.mp, Field<int>("SampleMod.Potion", "Used")));
            // The same use sent through the console goes through and reports 1.
            Assert.Equal("Use cl_item_SampleMod.Potion → 1", game.Console("use SampleMod.Potion 2"));

            // Grade 2 of GradeMultiplier 2 is 1.5 times HP 40 and MP 10.
            Assert.Equal((110, 65, used + 1), (player.hp, player.mp, Field<int>("SampleMod.Potion", "Used")));
            Assert.Equal(("SampleMod.Potion", 2), (Field<IItemUsed>("SampleMod.Potion", "Last").ItemId, Field<IItemUsed>("SampleMod.Potion", "Last").Grade));
            // Its Cure takes the poison off and its Apply puts the slow on.
            Assert.Equal((false, true), (player.Ser.has(m2d.SER.POISON), player.Ser.has(m2d.SER.SLOW)));
            // Slow is taken off and the player cured so later tests on the shared game don't start
            // slowed or hurt.
            player.Ser.removeBit(m2d.SER.SLOW);
            player.cureFull(false);
        }

        [Fact]
        public void ChestUseGivesOnePrizeDrawnByWeight()
        {
            game.EnterWorld();
            var inventory = GameBinding.Inventory;
            var (berry, apple, potion) = (NelItem.GetById("cl_item_sample.berry"), NelItem.GetById("fruit_apple"), NelItem.GetById("cl_item_SampleMod.Potion"));
            var crate = NelItem.GetById("cl_item_sample.crate");
            Assert.Equal(new Color32(0x80, 0x40, 0xC0, 0xFF), crate.SpecificColor);
            // The crate still loads; its prize naming a missing item is reported, and no draw
            // comes up empty, since the draws add up to 200 below.
            Assert.Contains(ErrorLog.Entries, e => e.Message.Contains("Chest sample.crate of sample has a prize naming no item: 'sample.nothing'"));
            // Takes up to 99 of each of the three prizes so the counts below measure only what the
            // box and the crates give.
            game.Console("take sample.berry 99; take fruit_apple 99; take SampleMod.Potion 99");

            game.Console("use sample.box");
            Assert.Equal(3, inventory.getCount(berry));
            // The 200 uses go as one console line, split by "; ".
            game.Console(string.Join("; ", Enumerable.Repeat("use sample.crate", 200)));

            // Apples weigh 3 against the potion's 1; each draw gives two apples of grade 1 or one potion.
            var (apples, potions) = (inventory.getCount(apple, 1) / 2, inventory.getCount(potion));
            Assert.Equal(200, apples + potions);
            // At weights 3 to 1 the potion's expected share of 200 draws is 50; the range 25 to 75
            // leaves room for chance.
            Assert.InRange(potions, 25, 75);
        }

        [Fact]
        public void EquippedStaffHasItsStatsColourAndLook()
        {
            // A berry is no staff and no world is entered yet, so EquipStaff must answer false
            // rather than throw.
            Assert.False(CLAddonsAPI.EquipStaff("sample.berry", 0));
            game.EnterWorld();
            // The game gives its default staff its pictures; custom staffs cut theirs from their sheet.
            var stock = CaneManager.DefaultCane;
            // A 100 by 40 picture is put on the default cane and attached as the game does, so the
            // custom staff's look can be told apart from it.
            var picture = new PixelLiner.PxlImage(null, null) { width = 100, height = 40 };
            stock.AAImg = new[] { new[] { new PixelLiner.PxlLayer(null) { Img = picture } } };
            stock.attachCaneImage();

            // The grade passed here must end up as the equip's grade.
            Assert.True(CLAddonsAPI.EquipStaff("sample.wand", 2));

            var equip = GameBinding.Player.Skill.getCurrentCaneEquip();
            var cane = equip.getSrcCane();
            Assert.Equal(("cl_item_sample.wand", 2), (cane.key, equip.grade));
            Assert.Equal(new[] { 1.5f, 2.5f }, cane.near_power);
            Assert.Equal(new Color32(0x20, 0xC0, 0x40, 0xFF), cane.ColSphere);
            // The wand's target x must be 6 less than the default cane's.
            Assert.Equal(stock.cane_target_x - 6f, cane.cane_target_x);
            var look = cane.AAImg[0][0].Img;
            // The look must be an image of its own, 136 by 46, and not the picture given to the
            // default cane.
            Assert.NotSame(picture, look);
            Assert.Equal((136, 46), (look.width, look.height));
        }

        [Fact]
        public void SkillsAreLearnedTurnedOnTriggeredByTheirKeysAndKeptOutOfTheSkillSave()
        {
            game.EnterWorld();
            // A skill that isn't learned cannot be turned on, and the console says so.
            Assert.Contains("didn't go through", game.Console("skill SampleMod.Dash On"));
            Assert.Contains("learned", game.Console("skill SampleMod.Dash Learn"));
            // The status line shows learned, on and the keys Z + D that trigger it.
            Assert.Equal("SampleMod.Dash: learned, on, key Z + D", game.Console("skill SampleMod.Dash On"));
            Assert.Equal(1, Field<int>("SampleMod.Dash", "Enabled"));

            var triggered = Field<int>("SampleMod.Dash", "Triggered");
            // Z and D are held for two frames, then cleared and one more frame run; the skill must
            // trigger once, not once per held frame.
            IN.KA.mvZ = IN.KA.mvD = 1f;
            game.Frames(2);
            IN.KA.clearPress();
            game.Frames(1);
            Assert.Equal(triggered + 1, Field<int>("SampleMod.Dash", "Triggered"));

            // One add-on skill with id ushort.MaxValue and one game skill with id 3 are selected
            // and written to the skill save.
            UiSkillManageBox.ASelected = new[] { new PrSkill("addon", ushort.MaxValue), new PrSkill("game", 3) };
            var save = new ByteArray();
            UiSkillManageBox.writeBinaryTo(save);
            // The add-on skill is written as 0 and the game skill as 3, so the save never holds
            // the add-on id.
            Assert.Equal((0u, 3u), (save.readUInt(), save.readUInt()));
            // Writing must leave the live selection as it was: the add-on entry keeps its id.
            Assert.Equal(ushort.MaxValue, UiSkillManageBox.ASelected[0].id);
            // Cleared so later tests don't see this selection.
            UiSkillManageBox.ASelected = null;
        }
   
        [Fact]
        public void PluginsAreEnhancersWhoseCostTakesSlotsAndOneThatDoesNotFitIsRefused()
        {
            // Going to the title first makes EnterWorld start a new world, which clears add-on
            // state, as the last test checks.
            game.ToTitle();
            game.EnterWorld();
            // Charm takes 2 slots (2/2 once on) and the ring 1 (1/2), so with 2 slots both cannot
            // be on at once.
            game.Console("give enhancer_slot 2");
            Assert.Equal("SampleMod.Charm: obtained  (slots 0/0)", game.Console("plugin SampleMod.Charm Get"));
            // The enhancer's key is Enhancer_cl_plugin_ followed by the plugin id.
            Assert.Equal(1, GameBinding.EnhancerStorage.getCount(NelItem.GetById("Enhancer_cl_plugin_SampleMod.Charm")));
            Assert.NotNull(ENHA.SqImgIcon.getFrameByName("cradleloader_SampleMod.Charm"));
            // The enhancer item is named by the plugin's TitleKey.
            Assert.Contains("  Enhancer_cl_plugin_SampleMod.Charm  Sample charm", game.Console("items cl_plugin_SampleMod"));
            var enabled = Field<int>("SampleMod.Charm", "Enabled");
            Assert.Equal("SampleMod.Charm: obtained, equipped  (slots 2/2)", game.Console("plugin SampleMod.Charm On"));
            Assert.Equal(enabled + 1, Field<int>("SampleMod.Charm", "Enabled"));

            game.Console("plugin sample.ring Get");
            // The ring is obtained but cannot be turned on while Charm fills both slots.
            Assert.StartsWith("On didn't go through: not enough free enhancer slots", game.Console("plugin sample.ring On"));
            var addons = game.Console("addons");
            // The addons listing shows each plugin's owner item, empty for the ring, and its
            // state.
            Assert.Contains("  SampleMod.Charm  from sample.berry  obtained, equipped\n", addons);
            Assert.Contains("  sample.ring  from   obtained\n", addons);
            // Turning Charm off frees its two slots, and the ring then fits in one.
            Assert.Equal("SampleMod.Charm: obtained  (slots 0/2)", game.Console("plugin SampleMod.Charm Off"));
            Assert.Equal("sample.ring: obtained, equipped  (slots 1/2)", game.Console("plugin sample.ring On"));
            game.ToTitle();
        }

        [Fact]
        public void UsingUpASkillsOwnerItemLearnsItAsAGameSkill()
        {
            game.ToTitle();
            game.EnterWorld();
            var berry = NelItem.GetById("cl_item_sample.berry");
            game.Console("give sample.berry 1");

            // Using the only berry, the item that owns Dash, uses it up and learns the skill.
            Assert.Equal("Use cl_item_sample.berry → 1", game.Console("use sample.berry"));

            Assert.Equal(0, GameBinding.Inventory.getCount(berry));
            Assert.True(CLAddonsAPI.State.IsObtained("SampleMod.Dash"));
            var skill = SkillManager.Get("SampleMod.Dash");
            // The learned add-on skill takes id ushort.MaxValue and is made visible.
            Assert.Equal((ushort.MaxValue, true), (skill.id, skill.visible));
            // A pose frame named by the skill's id must be in pose sequence 0.
            Assert.NotNull(SkillManager.PPose.getSequence(0).getFrameByName("SampleMod.Dash"));
            game.ToTitle();
        }

        [Fact]
        public void AddonStateIsClearedByANewGameAndComesBackWithItsSave()
        {
            game.ToTitle();
            game.EnterWorld();
            game.Console("give enhancer_slot 1");
            game.Console("plugin sample.ring Get");
            game.Console("plugin sample.ring On");
            game.Console("skill SampleMod.Dash Learn");
            // A forced autosave stores the ring turned on and Dash learned, and must report
            // success.
            Assert.True(CLAPI.Game.Save.RequestAutosave(GameAutosaveMode.Force));
            // Checks the add-on records and the game's own copies together: the ring enabled and
            // active as an enhancer, Dash obtained and visible as a game skill.
            bool[] State() => new[] { CLAddonsAPI.State.IsEnabled("sample.ring"), CLAddonsAPI.State.IsObtained("SampleMod.Dash"),
                CLAPI.Game.Enhancers.IsActive(ENHA.Get("cl_plugin_sample.ring")), SkillManager.Get("SampleMod.Dash").visible };

            game.ToTitle();
            game.EnterWorld();
            // Entering a world again from the title starts a new game, which must clear all four.
            Assert.Equal(new[] { false, false, false, false }, State());

            game.ToTitle();
            var menu = LiveGame.Title.RTopCateg;
            // Picks the title menu entry titled "&&btn_continue" to load the autosave; First
            // throws if the menu has no such entry.
            menu.setValue(Enumerable.Range(0, menu.Length).First(i => menu.Get(i).title == "&&btn_continue"));
            // Waits for the continued world to be active before reading the state.
            game.Until(() => GameSessionRuntime.IsWorldActive && GameBinding.NelM2D != null, "the saved world");
            Assert.Equal(new[] { true, true, true, true }, State());
            game.ToTitle();
        }
    }
}
