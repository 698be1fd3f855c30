/*
 * The title and the game menu: buttons added through
 * CLAPI.MainMenu and UIAPI.MainMenu in the title's top menu and their windows with the command
 * bar; the mod manager window behind the "CradleLoader" button (rows, search, flips, the restart
 * prompt, Open Mods folder, the zip install off Windows); the title notices one at a time in their
 * order with the warning's acknowledgement kept in _cl_notice.cfg (in the live game and across two
 * starts); the loader's version line and the game's previous-run popup; a pause-menu category
 * added through CLAPI.Game.Menu with its row, its page and CanEnter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CradleLoader.API;
using CradleLoader.EscMenu;
using CradleLoader.Loader;
using CradleLoader.Loader.Packages;
using CradleLoader.Preloader;
using CradleLoader.Settings;
using CradleLoader.Title;
using nel;
using nel.gm;
using nel.title;
using UnityEngine;
using Xunit;
using XX;

namespace CradleLoader.Tests.LoaderUi
{
    /// <summary>
    /// Tests in the "live game" collection share one LiveGame fixture, and xUnit runs the tests of
    /// a collection one after another. Each test therefore starts from whatever state the previous
    /// one left, which is why every test here cleans up after itself.
    /// </summary>
    [Collection("live game")]
    public class TitleTests
    {
        private readonly LiveGame game;

        /// <summary>
        /// Each test starts at the title. A test that enters a world or opens a window does not
        /// leave the next test there.
        /// </summary>
        public TitleTests(LiveGame game)
        {
            this.game = game;
            game.ToTitle();
        }

        /// <summary>Chooses a button of the title's top menu, as the game does when the player picks it.</summary>
        private void Select(string key)
        {
            // The index is that of the first button whose title equals the key, and First throws
            // if no button has it. The frame that follows lets the title react to the new value as
            // it would to the player's choice.
            var menu = LiveGame.Title.RTopCateg;
            menu.setValue(Enumerable.Range(0, menu.Length).First(i => menu.Get(i).title == key));
            game.Frames(1);
        }

        /// <summary>Clicks a button: runs its click functions, as the game does on submit.</summary>
        private void Click(aBtn button, bool frame = true)
        {
            // The frame is optional so that a caller can check and reset a state the click sets,
            // such as QUIT, before the game runs another frame.
            button.executeClick();
            if (frame) game.Frames(1);
        }

        /// <summary>
        /// Single throws when no button or more than one button has the title, so each lookup also
        /// asserts that the button is unique.
        /// </summary>
        private static aBtn Button(string title) => EngineLoop.Behaviours<aBtn>().Single(b => b.title == title);

        /// <summary>
        /// Rows are matched by a substring of their skin title because the label carries a check
        /// prefix such as "[✓] " before the name.
        /// </summary>
        private static aBtn Row(string label) => EngineLoop.Behaviours<aBtn>().Single(b => b.skin_title != null && b.skin_title.Contains(label));

        /// <summary>
        /// Cancel is held for exactly one frame and then released for another. Later frames then do
        /// not see it as still pressed.
        /// </summary>
        private void Cancel()
        {
            IN.cancel_pd = true;
            game.Frames(1);
            IN.cancel_pd = false;
            game.Frames(1);
        }

        [Fact]
        public void AddedButtonsShowInTheTopMenuAndRunOrOpenTheirWindow()
        {
            int clicked = 0, cancelled = 0, submitted = 0;
            bool open = false;
            if (!CLAPI.MainMenu.BuildButtonKeys().Contains("test_button"))
            {
                CLAPI.MainMenu.AddButton("test_button", () => clicked++, 2);
                CLAPI.MainMenu.AddWindowButton("test_window", new MainMenuWindow(() => open = true, () => open, () => { cancelled++; open = false; })
                { OnSubmit = () => submitted++, SubmitLabel = "Go", CancelLabel = "Back" });
                CradleLoader.UI.UIAPI.MainMenu.AddButton("test_cui", "sample_title_window");
            }
            // A key the menu already owns, here the game's own "quit", is refused rather than
            // replaced.
            Assert.Throws<InvalidOperationException>(() => CLAPI.MainMenu.AddButton("quit", () => { }));
            // The title builds its menu again when it comes back from a world.
            game.EnterWorld();
            // Leaving for a world and coming back makes the title rebuild its top menu with the
            // added buttons.
            game.ToTitle();
            // "test_button" sits at index 2, the position passed to AddButton, between continue
            // and option. The window and CUI buttons, added without a position, come after
            // "&&btn_quit". "&&cl_name" is the loader's own button.
            Assert.Equal(new[] { "&&btn_new_game", "&&btn_continue", "test_button", "&&btn_option", "&&cl_name", "&&btn_quit", "test_window", "test_cui" },
                LiveGame.Title.Atop_categ_keys);

            // A plain button only runs its action, so the title stays in its TOP state.
            Select("test_button");
            Assert.Equal(1, clicked);
            Assert.Equal(SceneTitleTemp.STATE.TOP, LiveGame.Title.state);

            // A window button runs the window's open function and moves the title into a state at
            // or below -9001. Its command bar then shows the labels given in SubmitLabel and
            // CancelLabel.
            Select("test_window");
            Assert.True(open);
            Assert.True((int)LiveGame.Title.state <= -9001);
            Assert.Equal("Go", Button("cl_command_submit").skin_title);
            Assert.Equal("Back", Button("cl_command_cancel").skin_title);
            // Submit runs OnSubmit but leaves the window open, so the cancel that follows still
            // has a window to close.
            Click(Button("cl_command_submit"));
            Assert.Equal(1, submitted);
            // Cancel runs the window's close function, returns the title to TOP and removes the
            // command bar's buttons.
            Cancel();
            Assert.Equal(1, cancelled);
            Assert.Equal(SceneTitleTemp.STATE.TOP, LiveGame.Title.state);
            Assert.DoesNotContain(EngineLoop.Behaviours<aBtn>(), b => b.title == "cl_command_submit");

            // A CUI window behind a button added through UIAPI.MainMenu shows, and cancel hides it.
            Select("test_cui");
            // The window is looked up by the id that was passed to UIAPI.MainMenu.AddButton.
            var window = CradleLoader.UI.CUIManager.Get("sample_title_window");
            Assert.Equal(CradleLoader.UI.CUIState.Shown, window.State);
            Cancel();
            Assert.NotEqual(CradleLoader.UI.CUIState.Shown, window.State);
            Assert.Equal(SceneTitleTemp.STATE.TOP, LiveGame.Title.state);
        }
    
        [Fact]
        public void TheModManagerListsFlipsSearchesAndAppliesWithARestart()
        {
            // A plain BepInEx plugin in BepInEx/plugins, as the preloader lists it at the start.
            string plugin = Path.Combine(game.Root, "BepInEx", "plugins", "extra", "Extra.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(plugin));
            File.WriteAllBytes(plugin, GameFolder.PluginLibrary("test.extra"));
            string toggles = Path.Combine(game.Root, "BepInEx", "CradleLoader", "plugin-toggles.xml");
            // This builds the plugin list the way the start does: the saved mod state plus a fresh
            // scan of BepInEx/plugins. The registry then knows the new plugin without a restart.
            var launch = ModStateFile.Read(ModLayout.StateFile);
            launch.Plugins.AddRange(PluginScanner.Run(BepInEx.Paths.PluginPath, toggles, ModLayout.ModPluginsDir, new string[0], _ => { }));
            PluginFileRegistry.Load(launch);
            // Disabling the sample mod renames this package to "sample.cmod.disabled". Enabling it
            // again renames it back.
            string cmod = Path.Combine(game.Root, "Mods", "sample.cmod");
            try
            {
                // The loader's button puts the title in state -9000, one above the range used by
                // windows added through CLAPI.
                Select("&&cl_name");
                Assert.Equal(-9000, (int)LiveGame.Title.state);
                // The manager's window sits in a private static field, so reflection is the only
                // way to reach its view model.
                var cui = (MODMANAGER)typeof(CLManagementUI).GetField("cui", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                // Substring(4) drops the four-character prefix. For example, "[✓] Sample  v1.0.0"
                // becomes "Sample  v1.0.0".
                Assert.Equal("Sample  v1.0.0", cui.ViewModel.Rows.Single().Label.Substring(4));
                Assert.StartsWith("[✓] ", Row("Sample  v1.0.0").skin_title);
                // The plugin file was only written to disk and scanned during this run, never
                // loaded, and its row reports that.
                Assert.Equal("[✓] test.extra  v1.0.0  (not loaded)", cui.ViewModel.PluginRows.Single().Label);

                // Typing in the search field filters the rows and reports the count.
                cui.Search.Field.setValue("zzz");
                // "zzz" matches nothing, so the status reads "No match" and the only mod row is
                // hidden. "sample" then brings it back as one match.
                Assert.Equal("No match", cui.Search.Status.text_content);
                Assert.False(cui.ViewModel.Rows.Single().IsVisible);
                cui.Search.Field.setValue("sample");
                Assert.Equal("1 match(es)", cui.Search.Status.text_content);

                // Open Mods folder: off Windows, the folder's file URL goes to OpenURL, which the stand-in logs.
                var output = Console.Out;
                // Console output is captured only around the click. The finally block restores the
                // real writer even if the click throws.
                var log = new StringWriter();
                Console.SetOut(log);
                try { Click(Button("OpenModsButton")); }
                finally { Console.SetOut(output); }
                Assert.Matches("Application.OpenURL: file:///+" + System.Text.RegularExpressions.Regex.Escape(Path.GetFullPath(Path.Combine(game.Root, "Mods")).TrimStart('/')), log.ToString());
                // Off Windows the zip install does not run. It only sets the status text to the
                // localized not-Windows message.
                Click(Button("InstallZipButton"));
                Assert.Equal(CLAPI.Localization.Text("&&cl_manager_status_not_windows"), cui.InstallStatusText.text_content);

                // Both rows flipped off; applying needs a restart, which asks first.
                Click(Row("Sample  v1.0.0"));
                // Each flipped row differs from the launch state and needs a restart, which gives
                // a count of 2.
                Click(Row("test.extra"));
                Assert.Equal(2, cui.ViewModel.RestartCount);
                // With a restart pending, submit opens a confirm dialog instead of applying. The
                // package is therefore still in place until the dialog is confirmed.
                Click(Button("cl_command_submit"));
                var confirm = EngineLoop.Behaviours<aBtn>().Single(b => b.name == "dialog_confirm");
                Assert.True(File.Exists(cmod));
                // Confirming applies the changes and sets the title to QUIT. No frame runs, so the
                // state can be set back to TOP before the game would act on it.
                Click(confirm, frame: false);
                Assert.Equal(SceneTitleTemp.STATE.QUIT, LiveGame.Title.state);
                LiveGame.Title.changeState(SceneTitleTemp.STATE.TOP);
                // Applying renamed the package and wrote the plugin's path, relative to the
                // plugins folder, into the toggle file.
                Assert.True(File.Exists(cmod + ".disabled"));
                Assert.Contains("extra/Extra.dll", File.ReadAllText(toggles));

                // Flipped back, nothing differs from the launch: applied at once, no prompt.
                Select("&&cl_name");
                // The manager opens with the applied state, so clicking both rows again returns
                // them to what was loaded at launch.
                Click(Row("Sample  v1.0.0"));
                Click(Row("test.extra"));
                // Nothing now differs from the launch, so no restart is counted and submit applies
                // at once, with no prompt, before returning to TOP.
                Assert.Equal(0, cui.ViewModel.RestartCount);
                Click(Button("cl_command_submit"));
                Assert.True(File.Exists(cmod));
                // The toggle file may be deleted or just emptied of the entry, and both count as
                // the plugin being enabled again.
                Assert.False(File.Exists(toggles) && File.ReadAllText(toggles).Contains("extra/Extra.dll"));
                Assert.Equal(SceneTitleTemp.STATE.TOP, LiveGame.Title.state);
            }
            finally
            {
                // Cleanup runs even after a failed assertion. It returns the title to TOP,
                // restores the package name, removes the plugin and its toggles, and reloads the
                // registry without the scanned plugin.
                LiveGame.Title.changeState(SceneTitleTemp.STATE.TOP);
                if (File.Exists(cmod + ".disabled")) File.Move(cmod + ".disabled", cmod);
                foreach (var file in Directory.GetFiles(Path.GetDirectoryName(plugin))) File.Delete(file);
                File.Delete(toggles);
                PluginFileRegistry.Load(ModStateFile.Read(ModLayout.StateFile));
            }
        }
    }

    [Collection("live game")]
    public class TitleNoticeTests
    {
        private readonly LiveGame game;

        public TitleNoticeTests(LiveGame game)
        {
            this.game = game;
            game.ToTitle();
        }

        /// <summary>
        /// SingleOrDefault gives null when the notice is not on screen, which lets the test assert
        /// that a notice is absent.
        /// </summary>
        private static aBtn Named(string name) => EngineLoop.Behaviours<aBtn>().SingleOrDefault(b => b.name == name);

        private void Click(aBtn button)
        {
            button.executeClick();
            // After a confirmation the test waits two frames before it checks whether the next
            // notice has appeared.
            game.Frames(2);
        }

        [Fact]
        public void NoticesShowOneAtATimeAndTheWarningStaysAcknowledged()
        {
            string file = Path.Combine(game.Root, "BepInEx", "config", "CradleLoader", "_cl_notice.cfg");
            // The reported error queues an error notice behind any notice the title already shows.
            game.Frames(2);
            CLAPI.Errors.Report(new InvalidOperationException("a test error"), "testing the title notices");
            game.Frames(2);
            // The warning only appears while the config still has it unacknowledged. If an earlier
            // test in this live game confirmed it, the branch is skipped and the error notice is
            // already on top.
            if (Named("cl_warning_confirm") != null)
            {
                // The warning comes first; the error notice waits behind it.
                Assert.Null(Named("cl_error_notice_confirm"));
                Assert.True(LiveGame.Title.errorAnnounceBox(false));
                // The comparison ignores case, so the setting matches whether it is written
                // "false" or "False".
                Assert.Contains("ModEnvironmentWarningAcknowledged = false", File.ReadAllText(file), StringComparison.OrdinalIgnoreCase);
                Click(Named("cl_warning_confirm"));
            }
            // Both paths end with the acknowledgement saved as true, which is what lets a later
            // start skip the warning.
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
            // fineTexts rebuilds the version text from the current setting, so each assertion
            // follows a call to it.
            title.fineTexts();
            Assert.EndsWith("\n<font size=\"10\">CradleLoader v1.1.0</font>", title.TxVer.text_content);
            CLSettings.ShowTitleVersionLine = false;
            try
            {
                title.fineTexts();
                // With the line turned off, the text is only the game's own "ver " plus
                // Application.version, with nothing appended.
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
                // The same fields are set again with blocking off, and the game's popup check now
                // reports a popup. The finally block resets both fields so that no later title
                // shows the popup.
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

    /// <summary>
    /// This class has no "live game" collection: each Start launches a fresh game in its own folder
    /// and runs the console script given to it.
    /// </summary>
    public class TitleNoticeStartTests
    {
        /// <summary>
        /// The script prints the warning's page and then the load notice's page. Null means that
        /// notice is not the one being shown.
        /// </summary>
        private const string Notices = "get CradleLoader.Title.CLModWarning.Instance.Page\nget CradleLoader.Title.CLModLoadNotice.Instance.Page\n";

        [Fact]
        public void NoticesFollowEachOtherAndTheWarningShowsOnce()
        {
            // The using declaration removes the temporary game folder when the test ends.
            using var folder = new GameFolder();
            // The packed mod names "absent", which no package in the folder provides. The start
            // therefore has a load notice to show.
            folder.Pack("needy", new System.Collections.Generic.Dictionary<string, byte[]>
            {
                ["About/About.xml"] = System.Text.Encoding.UTF8.GetBytes(GameFolder.About("needy", "1.0.0", null, ("absent", null))),
            });
            // First both pages are read: the warning is shown and the load notice waits. After the
            // warning's Confirm, the warning page is null and the load notice shows. Then the load
            // notice and error notice are set aside and an update is marked available, so the
            // update notice comes up.
            string output = folder.Start(Notices
                + "call CradleLoader.Title.CLModWarning.Instance.Confirm\n" + Notices
                + "set CradleLoader.Title.CLModLoadNotice.Instance.acknowledged true\nset CradleLoader.Settings.CLSettings.ShowErrorNotice false\nset CradleLoader.Infra.UpdateCheck.Available true\n"
                + "get CradleLoader.Title.CLUpdateNotice.Instance.Page\n");
            // The expected lines trace that order: the warning page, null for the waiting load
            // notice, "(done)" from Confirm, null for the warning, and then the load notice.
            Assert.Contains("| \"-cl_mod_warning\" (Designer)\n| null\n| (done)\n| null\n| \"-cl_mod_load_notice\" (Designer)\n", ConsoleOf(output));
            Assert.Contains("| \"-cl_update_notice\" (Designer)", output);
            Assert.Contains("ModEnvironmentWarningAcknowledged = true", File.ReadAllText(Path.Combine(folder.Root, "BepInEx", "config", "CradleLoader", "_cl_notice.cfg")), System.StringComparison.OrdinalIgnoreCase);

            // A second start in the same folder reads the saved acknowledgement, so the warning
            // page is null. The load notice shows again because its acknowledgement was only set
            // in the first run.
            output = folder.Start(Notices);
            Assert.Contains("| null\n| \"-cl_mod_load_notice\" (Designer)\n", ConsoleOf(output));
        }

        // The console's lines alone: log lines of the start may fall between them.
        internal static string ConsoleOf(string output)
        {
            // Carriage returns are dropped and only lines starting with "| " are kept, each ending
            // in "\n". For example, "| a\r\nlog\n| b" becomes "| a\n| b\n".
            return string.Concat(output.Replace("\r", "").Split('\n').Where(l => l.StartsWith("| ")).Select(l => l + "\n"));
        }
    }

    [Collection("live game")]
    public class GameMenuTests
    {
        private readonly LiveGame game;

        /// <summary>
        /// Unlike the title tests, the constructor does not go to the title, because the test
        /// enters a world itself.
        /// </summary>
        public GameMenuTests(LiveGame game) => this.game = game;

        [Fact]
        public void AnAddedCategoryBuildsItsPageAndAsksBeforeEntering()
        {
            var built = new List<UiBoxDesigner>();
            bool canEnter = false;
            // The returned value lies at or above CATEG._MAX, past the game's own categories. Each
            // page the menu builds is passed to built.Add, so the list records every build.
            int value = CLAPI.Game.Menu.AddCategory("Sample page", built.Add, () => canEnter);
            Assert.True(value >= (int)CATEG._MAX);
            game.EnterWorld();
            var menu = GameBinding.NelM2D.GM;
            // Setting menu_open asks the game to open its menu, and the two frames let it become
            // active.
            GameBinding.NelM2D.menu_open = NelM2DBase.MENU_OPEN.GAMEOPEN;
            game.Frames(2);
            Assert.True(menu.isActive());
            // The finally block deactivates the menu so that the shared game is not left with it
            // open.
            try
            {
                // The category has its row in the menu's category list; the cursor on it shows it.
                var row = System.Linq.Enumerable.Single(UnityEngine.EngineLoop.Behaviours<XX.aBtn>(), b => b.name == "categ_" + value);
                // The row is named "categ_" plus the returned value and shows the title given to
                // AddCategory.
                Assert.Equal("Sample page", row.skin_title);
                row.Select();
                game.Frames(1);
                Assert.Equal((CATEG)value, menu.appear_categ);
                // The page is driven by the loader's controller and was built once, into the
                // menu's right-hand box BxR.
                var page = Assert.IsType<GameMenuCategoryController>(menu.AppearC);
                Assert.Equal(new[] { menu.BxR }, built);
                // canInitEdit calls the CanEnter function each time, so flipping the captured flag
                // changes its answer without a rebuild.
                Assert.False(page.canInitEdit());
                canEnter = true;
                Assert.True(page.canInitEdit());
                // Leaving for ITEM and coming back keeps the same controller but builds the page
                // again, which brings the count to 2.
                menu.appearCategory(CATEG.ITEM);
                menu.appearCategory((CATEG)value);
                Assert.Same(page, menu.AppearC);
                Assert.Equal(2, built.Count);
            }
            finally { menu.deactivate(); }
        }
    }
}
