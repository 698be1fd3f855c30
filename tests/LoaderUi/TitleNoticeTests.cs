/*
 * Issue 5, jobs 5 and 6 on the live game's title: the notices over the title, one at a time in
 * their order (the modded-environment warning, whose acknowledgement is kept in _cl_notice.cfg,
 * before the errors of this run), the loader's version line under the game's, and the game's
 * "errors in the previous run" popup held back while BlockVanillaErrorPopup is on.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using CradleLoader.Settings;
using nel.title;
using UnityEngine;
using Xunit;
using XX;

namespace CradleLoader.Tests.LoaderUi
{
    [Collection("live game")]
    public class TitleNoticeTests
    {
        private readonly LiveGame game;

        public TitleNoticeTests(LiveGame game)
        {
            this.game = game;
            game.ToTitle();
        }

        private static aBtn Named(string name) => EngineLoop.Behaviours<aBtn>().SingleOrDefault(b => b.name == name);

        private void Click(aBtn button)
        {
            var clicks = (System.Collections.IList)typeof(aBtn).GetField("AFnClick", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(button);
            foreach (FnBtnBindings click in clicks.Cast<FnBtnBindings>().ToList()) click(button);
            game.Frames(2);
        }

        [Fact]
        public void NoticesShowOneAtATimeAndTheWarningStaysAcknowledged()
        {
            string file = Path.Combine(game.Root, "BepInEx", "config", "CradleLoader", "_cl_notice.cfg");
            game.Frames(2);
            CLAPI.Errors.Report(new InvalidOperationException("a test error"), "testing the title notices");
            game.Frames(2);
            if (Named("cl_warning_confirm") != null)
            {
                // The warning comes first; the error notice waits behind it.
                Assert.Null(Named("cl_error_notice_confirm"));
                Assert.True(LiveGame.Title.errorAnnounceBox(false));
                Assert.Contains("ModEnvironmentWarningAcknowledged = false", File.ReadAllText(file), StringComparison.OrdinalIgnoreCase);
                Click(Named("cl_warning_confirm"));
            }
            Assert.Contains("ModEnvironmentWarningAcknowledged = true", File.ReadAllText(file), StringComparison.OrdinalIgnoreCase);
            Assert.Null(Named("cl_warning_confirm"));
            Click(Named("cl_error_notice_confirm"));
            Assert.Null(Named("cl_error_notice_confirm"));
            Assert.False(LiveGame.Title.errorAnnounceBox(false));
        }

        [Fact]
        public void TheVersionLineAndThePreviousRunPopupFollowTheirSettings()
        {
            var title = LiveGame.Title;
            title.fineTexts();
            Assert.EndsWith("\n<font size=\"10\">CradleLoader v1.1.0</font>", title.TxVer.text_content);
            CLSettings.ShowTitleVersionLine = false;
            try
            {
                title.fineTexts();
                Assert.Equal("ver " + Application.version, title.TxVer.text_content);
            }
            finally { CLSettings.ShowTitleVersionLine = true; }

            XX.Logger.error_occur_path = "last.log";
            XX.Logger.loaded_file_error_flag = (XX.Logger.ERRORFLAG)1;
            game.Frames(1);
            Assert.Null(XX.Logger.error_occur_path);
            CLSettings.BlockVanillaErrorPopup = false;
            try
            {
                XX.Logger.error_occur_path = "last.log";
                XX.Logger.loaded_file_error_flag = (XX.Logger.ERRORFLAG)1;
                Assert.True(title.errorAnnounceBox(true));
            }
            finally
            {
                CLSettings.BlockVanillaErrorPopup = true;
                XX.Logger.error_occur_path = null;
                XX.Logger.loaded_file_error_flag = XX.Logger.ERRORFLAG.NONE;
            }
        }
    }
}
