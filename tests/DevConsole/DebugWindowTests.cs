/*
 * The debug window under the open console in a world: each tab, picked by its button, draws what
 * the live registries hold (read back from the labels the IMGUI stand-in drew in its Repaint
 * pass), and the Game tab's Heal button runs the console's heal.
 */
using System.Linq;
using CradleLoader.AI;
using CradleLoader.Crafting;
using CradleLoader.DevConsole;
using CradleLoader.Magic.Game;
using UnityEngine;
using Xunit;

namespace CradleLoader.Tests.DevConsole
{
    [Collection("live game")]
    public class DebugWindowTests
    {
        private readonly LiveGame game;

        public DebugWindowTests(LiveGame game) => this.game = game;

        private string[] Tab(string title)
        {
            GUI.Click(title);
            game.Frames(2);
            return GUI.DrawnLabels.ToArray();
        }

        [Fact]
        public void EachTabDrawsItsLiveRegistry()
        {
            // A world is entered first so that the Game tab has a current map and player to show.
            game.EnterWorld();
            ConsoleWindowTests.SetConsoleEnabled(true);
            try
            {
                ConsoleWindowTests.PressHotkey(game);
                Assert.True(ConsoleView.IsOpen);

                var map = CLAPI.Game.World.CurrentMap;
                Assert.Contains(map.key, Tab("Game"));
                var player = CLAPI.Game.World.CurrentPlayer;
                // The Game tab reads the live player each time it draws: after hp is set to 7 it
                // shows "7 / 150".
                player.hp = 7;
                Assert.Contains("7 / 150", Tab("Game"));
                // The log index is taken before Heal is clicked, so only the lines Heal prints are
                // read back: exactly one line, with HP and MP at their maximums.
                var from = ConsoleLog.NextIndex;
                Assert.Contains("150 / 150", Tab("Heal"));
                Assert.Equal("HP 150/150, MP 100/100", ConsoleLog.ReadFrom(from, out _, out _).Single().Text);
                var catalog = CradleLoader.Addons.CLAddonsAPI.Catalog;
                Assert.Contains($"Items ({catalog.Items.Count})", Tab("Addons"));
                // The Magic tab shows different text depending on whether the registry is ready,
                // so the expected label is chosen the same way.
                Assert.Contains(MagicRegistry.IsReady ? $"Custom magic: {MagicRegistry.All.Count()} registered" : "The magic registry isn't ready yet.", Tab("Magic"));
                Assert.Contains($"Replace rules: {AIReplaceRegistry.Rules.Count}", Tab("AI"));
                Assert.Contains("Particles module: started", Tab("CEffect"));
                Assert.Contains(Tab("Map"), l => l.StartsWith("Current map: " + map.key));
                // The expected Crafting line is built from the live registry, counting found
                // entries and those in the Installed state.
                var installed = CraftRegistry.Entries.Count(e => e.State == CraftState.Installed);
                Assert.Contains($"Custom recipes: {CraftRegistry.Entries.Count} found, {installed} installed", Tab("Crafting"));
            }
            finally
            {
                // Turns the setting off even when an assertion fails, so later tests in the
                // collection start with the console disabled.
                ConsoleWindowTests.SetConsoleEnabled(false);
            }
        }
    }
}
