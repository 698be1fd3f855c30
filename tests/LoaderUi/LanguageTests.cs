/*
 * The title's language button (SceneTitleTemp.languageShift, the game's own
 * switch to its next text family) changes the loader's texts and the update notes' language, in a
 * game started from the host once the first-run warning is confirmed through its button.
 */
using Xunit;

namespace CradleLoader.Tests.LoaderUi
{
    public class LanguageTests
    {
        [Fact]
        public void TheTitlesLanguageButtonSwitchesTheLoadersTextsAndUpdateNotes()
        {
            using var folder = new GameFolder();
            string output = folder.Start("set CradleLoader.Infra.UpdateCheck.notesByKey[\"en\"] Fixes\n"
                + "set CradleLoader.Infra.UpdateCheck.notesByKey[\"zh\"] 修复\n"
                + "call CradleLoader.Title.CLModWarning.Instance.Page.BCon.ABtn[1].executeClick\n"
                + "call CradleLoader.Infra.UpdateCheck.Notes\ncall CLAPI.MainMenu.Current.languageShift\n"
                + "get CLAPI.Game.Localization.CurrentLocale\ncall CLAPI.Localization.Get cl_settings_mods_page\n"
                + "call CradleLoader.Infra.UpdateCheck.Notes\n");
            Assert.Contains("| true\n| \"Fixes\"\n| (done)\n| \"zh-cn\"\n| \"模组设置\"\n| \"修复\"\n", TitleNoticeStartTests.ConsoleOf(output));
        }
    }
}
