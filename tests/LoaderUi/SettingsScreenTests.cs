/*
 * Issue 5, job 8 on the game settings screen of the live game: the "Mod settings" page that lists
 * the settings groups per mod, the settings search that greys out what does not match, and the
 * reset prompt's extra choices that reset the checked groups.
 */
using System;
using System.Linq;
using System.Reflection;
using CradleLoader.Settings;
using nel;
using UnityEngine;
using Xunit;
using XX;

namespace CradleLoader.Tests.LoaderUi
{
    [Collection("live game")]
    public class SettingsScreenTests
    {
        private readonly LiveGame game;

        public SettingsScreenTests(LiveGame game) => this.game = game;

        /// <summary>The game's settings screen, as the title opens it.</summary>
        private static UiCFG OpenScreen()
        {
            var family = new GameObject("UiCFG").AddComponent<UiBoxDesignerFamily>();
            var box = family.Create("main", 0f, 0f, 860f, 520f, 0, 30f);
            var desc = family.Create("desc", 0f, -300f, 860f, 120f, 0, 30f);
            var submit = new GameObject("submit").AddComponent<Designer>();
            var cfg = new UiCFG(family, box, desc, submit, true, false, null);
            family.activate();
            return cfg;
        }

        private void Click(aBtn button)
        {
            var clicks = (System.Collections.IList)typeof(aBtn).GetField("AFnClick", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(button);
            foreach (FnBtnBindings click in clicks.Cast<FnBtnBindings>().ToList()) click(button);
            game.Frames(1);
        }

        private static aBtn Named(string name) => EngineLoop.Behaviours<aBtn>().Single(b => b.name == name);

        private static object Sample(string field) =>
            CLAPI.Modules.Packages.Single(p => p.Id == "sample").Plugin.Instance.GetType().BaseType.Assembly.GetType("SampleMod.SampleSettings").GetField(field).GetValue(null);

        [Fact]
        public void TheModSettingsPageSearchAndResetPromptWorkOnTheSettingsScreen()
        {
            var cfg = OpenScreen();
            try
            {
                // The page lists one entry per mod: the loader's own, then the sample mod's.
                Click(Named("plrs_mods"));
                Assert.True(CradleLoader.Settings.UI.ModSettingsPage.IsOpen(cfg));
                Assert.Equal(new[] { "CradleLoader", "Sample" }, new[] { Named("plrs_mods_btn_0").skin_title, Named("plrs_mods_btn_1").skin_title });
                Assert.Equal("ON", Named("sample.Glow").skin_title);

                // Searching greys out (locks) the rows that do not match and counts the matches.
                var field = EngineLoop.Behaviours<LabeledInputField>().Last();
                field.setValue("volume");
                Assert.False(Named("sample.Volume").isLocked());
                Assert.True(Named("sample.Glow").isLocked());
                field.setValue("");
                Assert.False(Named("sample.Glow").isLocked());
                cfg.resume();

                // The reset prompt's mods box resets the mods' groups, not the loader's.
                CradleLoader.Settings.CLSettings.ResFrameBudgetMilliseconds = 2f;
                CLAPI.Settings.Groups.Single(g => g.ModId == "sample").Settings.Single(d => d.Id == "Count").BoxedValue = 7;
                CLAPI.Settings.Groups.Single(g => g.ModId == "cl").Settings.Single(d => d.Id == "ResFrameBudgetMilliseconds").BoxedValue = 4f;
                cfg.initResetPrompt();
                Assert.Equal(4, cfg.BConResetChecks.Length);
                cfg.BConResetChecks.Get(3).SetChecked(true);
                var reset = new GameObject("&&Reset").AddComponent<aBtn>();
                reset.title = "&&Reset";
                cfg.fnClickResetPrompt(reset);
                Assert.Equal(3, Sample("Count"));
                Assert.Equal(4f, CradleLoader.Settings.CLSettings.ResFrameBudgetMilliseconds);
            }
            finally
            {
                CLAPI.Settings.Groups.Single(g => g.ModId == "cl").Settings.Single(d => d.Id == "ResFrameBudgetMilliseconds").BoxedValue = 2f;
                cfg.deactivateDesigner();
                cfg.destruct();
            }
        }
    }
}
