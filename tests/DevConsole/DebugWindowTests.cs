/*
 * The debug window under the open console: each tab, picked by its button, draws what the live
 * registries hold (read back from the labels the IMGUI stand-in drew in its Repaint pass).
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
            ConsoleWindowTests.SetConsoleEnabled(true);
            try
            {
                ConsoleWindowTests.PressHotkey(game);
                Assert.True(ConsoleView.IsOpen);

                var map = CLAPI.Game.World.CurrentMap;
                Assert.Contains(map == null ? "(none)" : map.key, Tab("Game"));
                var catalog = CradleLoader.Addons.CLAddonsAPI.Catalog;
                Assert.Contains($"Items ({catalog.Items.Count})", Tab("Addons"));
                Assert.Contains(MagicRegistry.IsReady ? $"Custom magic: {MagicRegistry.All.Count()} registered" : "The magic registry isn't ready yet.", Tab("Magic"));
                Assert.Contains($"Replace rules: {AIReplaceRegistry.Rules.Count}", Tab("AI"));
                Assert.Contains("Particles module: started", Tab("CEffect"));
                Assert.Contains(Tab("Map"), l => l.StartsWith("Current map: " + (map == null ? "(none)" : map.key)));
                var installed = CraftRegistry.Entries.Count(e => e.State == CraftState.Installed);
                Assert.Contains($"Custom recipes: {CraftRegistry.Entries.Count} found, {installed} installed", Tab("Crafting"));
            }
            finally
            {
                ConsoleWindowTests.SetConsoleEnabled(false);
            }
        }
    }
}
