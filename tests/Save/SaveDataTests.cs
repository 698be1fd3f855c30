/*
 * A mod's [CLSaveData] through CLAPI.Save in the stand-in game: its values are written when the
 * game saves, read back when the game loads that save, and start afresh in a new game.
 */
using System.IO;
using System.Linq;
using CradleLoader.API;
using nel;
using Xunit;

namespace CradleLoader.Tests.Save
{
    [Collection("live game")]
    public class SaveDataTests
    {
        private readonly LiveGame game;

        public SaveDataTests(LiveGame game) => this.game = game;

        [Fact]
        public void SaveDataSurvivesASaveAndALoadAndANewGameStartsAfresh()
        {
            game.ToTitle();
            game.EnterWorld();
            Assert.Equal("0  0.0,0.0 []", game.Console("sample_save"));
            Assert.Equal("7 kept 7.0,0.5 [town]", game.Console("sample_save 7 kept"));
            COOK.autoSave(GameBinding.NelM2D, false, true);
            Assert.True(File.Exists(Path.Combine(game.Root, "BepInEx", "CradleLoader", "saves", "0", "sample.progress.json")));
            game.Console("sample_save 9 lost");

            // Continue from the title reads slot 0 back.
            game.ToTitle();
            var menu = LiveGame.Title.RTopCateg;
            menu.setValue(Enumerable.Range(0, menu.Length).First(i => menu.Get(i).title == "&&btn_continue"));
            game.Until(() => GameSessionRuntime.IsWorldActive && GameBinding.NelM2D != null, "the saved world");
            Assert.Equal("7 kept 7.0,0.5 [town]", game.Console("sample_save"));

            game.ToTitle();
            game.EnterWorld();
            Assert.Equal("0  0.0,0.0 []", game.Console("sample_save"));
        }
    }
}
