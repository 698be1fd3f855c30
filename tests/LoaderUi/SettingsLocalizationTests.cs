/*
 * Issue 5, jobs 8 and 9 on the live game: the sample mod's [CLSettingGroup] fields and the
 * loader's own CLSettings as stored settings that follow the game settings screen, and the
 * localization registry (built-in texts, the sample package's .clang files, TX.getTX, locales).
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CradleLoader.Settings;
using nel;
using Xunit;
using XX;

namespace CradleLoader.Tests.LoaderUi
{
    [Collection("live game")]
    public class SettingsLocalizationTests
    {
        private readonly LiveGame game;

        public SettingsLocalizationTests(LiveGame game) => this.game = game;

        private static System.Type SampleType(string name) =>
            CLAPI.Modules.Packages.Single(p => p.Id == "sample").Plugin.Instance.GetType().BaseType.Assembly.GetType("SampleMod." + name);

        private static object Field(System.Type type, string name) => type.GetField(name).GetValue(null);

        private static SettingDefinition Setting(string modId, string id) =>
            CLAPI.Settings.Groups.Single(g => g.ModId == modId).Settings.Single(s => s.Id == id);

        [Fact]
        public void ModSettingsAreStoredPerModAndReachTheirFieldsAndHooks()
        {
            var type = SampleType("SampleSettings");
            string file = Path.Combine(game.Root, "BepInEx", "config", "CradleLoader", "sample.cfg");
            Assert.Equal(1, Field(type, "LoadedCalls"));
            Assert.Contains("[Settings]", File.ReadAllText(file));
            Assert.Contains("# Whether the sample glows.", File.ReadAllText(file));
            Assert.Equal(new[] { "Glow", "Volume", "Count", "Shape", "Speed", "Greeting" },
                CLAPI.Settings.Groups.Single(g => g.ModId == "sample").Settings.Select(s => s.Id));

            // The settings screen opens (snapshot), a value changes, the screen is left without saving.
            var screen = new UiCFG(null, null, null, null, true, false, null);
            Setting("sample", "Glow").BoxedValue = false;
            Setting("sample", "Count").BoxedValue = 50;
            Setting("sample", "Greeting").BoxedValue = "hello world";
            Assert.Equal(false, Field(type, "Glow"));
            Assert.Equal(9, Field(type, "Count"));
            Assert.Equal("hello", Field(type, "Greeting"));
            Assert.Equal(1, Field(type, "ChangedCalls"));
            screen.revertData();
            Assert.Equal(true, Field(type, "Glow"));
            Assert.Equal(3, Field(type, "Count"));
            Assert.DoesNotContain("Glow = false", File.ReadAllText(file));

            // Changed again and submitted: the file holds the value, and so does a fresh read of it.
            Setting("sample", "Speed").BoxedValue = System.Enum.ToObject(SampleType("SampleSpeed"), 2);
            screen.submitData();
            Assert.Contains("Speed = Fast", File.ReadAllText(file));
            screen.revertData();
            Assert.Equal("Fast", Field(type, "Speed").ToString());
            Setting("sample", "Speed").BoxedValue = System.Enum.ToObject(SampleType("SampleSpeed"), 1);
            screen.submitData();
            screen.destruct();
        }

        [Fact]
        public void LoaderSettingsAreTheSameKindOfGroup()
        {
            Assert.Equal("cl", CLAPI.Settings.Groups.First().ModId);
            Assert.Equal("CradleLoader", CLAPI.Settings.Groups.First().DisplayTitle);
            Assert.True(File.Exists(Path.Combine(game.Root, "BepInEx", "config", "CradleLoader", "cl.cfg")));
            var budget = Setting("cl", "ResFrameBudgetMilliseconds");
            budget.BoxedValue = 40f;
            Assert.Equal(16f, CLSettings.ResFrameBudgetMilliseconds);
            budget.BoxedValue = 2f;
            Assert.Equal(2f, CLSettings.ResFrameBudgetMilliseconds);
        }

        [Fact]
        public void TextsResolveFromBuiltinsPackagesAndTheGameWithLocaleFallback()
        {
            var loc = CLAPI.Localization;
            Assert.Equal("CradleLoader", loc.Text("&&cl_name"));
            Assert.Equal("Hello from a package", loc.Text("&&sample_hello"));
            Assert.Equal("Makes it glow\nbrightly", Setting("sample", "Glow").DisplayDescription);
            Assert.Equal("nothing_here", loc.Text("&&nothing_here"));

            loc.Register("test_loc_key", "neutral", new Dictionary<string, string> { ["zh"] = "中文" });
            loc.Register("test_loc_key", "second", null);
            var saved = (TX.TxCon, TX.TxConDef);
            try
            {
                TX.TxCon = new TX.TXFamily("zh-tc");
                Assert.Equal("中文", loc.Text("&&test_loc_key"));
                TX.TxCon = new TX.TXFamily("ja");
                Assert.Equal("neutral", loc.Text("&&test_loc_key"));
                Assert.Equal("パッケージからこんにちは", TX.getTX("sample_hello", true, true).text);
                Assert.Equal("Hello from a package", loc.Builtin("&&sample_hello", "en"));

                // A key the game's own tables hold stays the game's.
                TX.TxCon.O["test_loc_game"] = new TX("test_loc_game");
                TX.TxCon.O["test_loc_game"].setContent("the game's");
                loc.Register("test_loc_game", "mine", null);
                Assert.Equal("the game's", loc.Text("&&test_loc_game"));
            }
            finally { (TX.TxCon, TX.TxConDef) = saved; }
        }
    }
}
