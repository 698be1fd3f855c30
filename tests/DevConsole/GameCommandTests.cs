/*
 * The console's game commands typed in a stand-in world: items and the inventory (items, give,
 * take, use), the player and the world (heal, money, flag, map), and the Addons records (addons,
 * skill, plugin).
 */
using CradleLoader.API;
using Xunit;

namespace CradleLoader.Tests.DevConsole
{
    /// <summary>
    /// This class shares the live game. EnterWorld returns at once when a world is already running,
    /// so inventory, gold, flags and skill state can carry over from earlier tests.
    /// </summary>
    [Collection("live game")]
    public class GameCommandTests
    {
        private readonly LiveGame game;

        public GameCommandTests(LiveGame game) => this.game = game;

        [Fact]
        public void ItemCommandsChangeAndListTheInventory()
        {
            game.EnterWorld();
            // Taking 99 first empties the stack whatever earlier tests left, which the later
            // counts of 3 rely on.
            game.Console("take fruit_mushroom 99");
            Assert.Equal("Got 3× fruit_mushroom (fruit_mushroom)", game.Console("give fruit_mushroom 3"));
            Assert.Contains("  fruit_mushroom  fruit_mushroom  ×3", game.Console("items mush"));
            Assert.Equal("Use fruit_mushroom → 1", game.Console("use fruit_mushroom"));
            // Asking for 5 while 3 are held removes the 3 and reports 0 left. The next take then
            // finds none.
            Assert.Equal("Removed 3× fruit_mushroom; 0 left.", game.Console("take fruit_mushroom 5"));
            Assert.Equal("The player has no fruit_mushroom.", game.Console("take fruit_mushroom"));

            // An Addons id names its game item.
            Assert.Equal("Got 1× Sample berry (cl_item_sample.berry)", game.Console("give sample.berry"));
            // An Addons item is listed by its Addons id, then the game item's key in parentheses,
            // its name and a count.
            Assert.Contains("  sample.berry  (cl_item_sample.berry)  Sample berry  ×", game.Console("items berry"));
        }

        [Fact]
        public void PlayerAndWorldCommandsHealPayFlagAndChangeMaps()
        {
            game.EnterWorld();
            var player = GameBinding.Player;
            // With hp at 5, heal raises HP and MP to their maximums and reports both. Reading
            // player.hp afterwards confirms the change.
            player.hp = 5;
            Assert.Equal("HP 150/150, MP 100/100", game.Console("heal"));
            Assert.Equal(150f, player.hp);

            // The expected text is built from the starting gold, so any amount works. For example,
            // 100 gives 150 after +50 and then 130 after -20.
            var gold = CLAPI.Game.Economy.GetAmount(GameCurrency.Gold);
            Assert.Equal($"Gold: {gold + 50}", game.Console("money 50"));
            Assert.Equal($"Gold: {gold + 30}", game.Console("money -20"));

            Assert.Equal("cave_opened = false", game.Console("flag cave_opened off"));
            Assert.Equal("cave_opened = true", game.Console("flag cave_opened on"));
            Assert.True(CLAPI.Game.Progress.GetFlag("cave_opened"));
            // A flag that was never set prints "(not set)" rather than false.
            Assert.Equal("no_flag = (not set)", game.Console("flag no_flag"));

            Assert.Equal("Map: forest", game.Console("map forest"));
            Assert.Equal("forest", CLAPI.Game.World.CurrentMap.key);
            // Going back to town leaves the world on the map a new game starts on, as FlowTests
            // expects.
            Assert.Equal("Map: town", game.Console("map town"));
        }

        [Fact]
        public void AddonsCommandsListAndChangeTheAddonsRecords()
        {
            game.EnterWorld();
            var addons = game.Console("addons");
            Assert.Contains("Items:\n  sample.berry  Sample berry", addons);
            Assert.Contains("Skills:\n  SampleMod.Dash  from sample.berry (ConsumeOwnerItem)", addons);

            // Forget first puts the skill in a known state whatever earlier tests did. Each skill
            // action prints the state that results.
            Assert.Equal("SampleMod.Dash: not learned, key Z + D", game.Console("skill SampleMod.Dash Forget"));
            // Two commands on one line print two lines. Index 1 is the state after On.
            Assert.Equal("SampleMod.Dash: learned, on, key Z + D", game.Console("skill SampleMod.Dash Learn; skill SampleMod.Dash On").Split('\n')[1]);
            Assert.Equal("Triggered. SampleMod.Dash: learned, on, key Z + D", game.Console("skill SampleMod.Dash Trigger"));
            Assert.Contains("SampleMod.Dash  from sample.berry (ConsumeOwnerItem)  learned, on", game.Console("addons"));
            // A name with no matching Addons plugin points the user to the addons command.
            Assert.StartsWith("No Addons plugin 'none'. See addons.", game.Console("plugin none"));
        }
    }
}
