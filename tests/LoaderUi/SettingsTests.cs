/*
 * The sample mod's [CLSettingGroup] fields and the loader's own
 * CLSettings as stored settings that follow the game settings screen (save, revert, the Mod
 * settings page, search, the reset prompt); the localization registry (built-in texts, the sample
 * package's .clang files, TX.getTX, locales); installing packages from an archive (the plan, the
 * notes the install prompt describes, install and discard).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using CradleLoader.Loader;
using CradleLoader.Loader.Packages;
using CradleLoader.Settings;
using nel;
using UnityEngine;
using Xunit;
using XX;

namespace CradleLoader.Tests.LoaderUi
{
    /// <summary>
    /// This class shares the live game, so each test puts back the setting values and the text
    /// family it changes.
    /// </summary>
    [Collection("live game")]
    public class SettingsLocalizationTests
    {
        private readonly LiveGame game;

        public SettingsLocalizationTests(LiveGame game) => this.game = game;

        /// <summary>
        /// The package's plugin instance leads to the assembly that holds the SampleMod types,
        /// which are then read by reflection.
        /// </summary>
        private static System.Type SampleType(string name) =>
            CLAPI.Modules.Packages.Single(p => p.Id == "sample").Plugin.Instance.GetType().BaseType.Assembly.GetType("SampleMod." + name);

        /// <summary>
        /// Reads a public static field by name. GetField returns null for a missing name, so the
        /// call then throws.
        /// </summary>
        private static object Field(System.Type type, string name) => type.GetField(name).GetValue(null);

        /// <summary>
        /// Single throws unless exactly one group has the mod id and exactly one of its settings
        /// has the id.
        /// </summary>
        private static SettingDefinition Setting(string modId, string id) =>
            CLAPI.Settings.Groups.Single(g => g.ModId == modId).Settings.Single(s => s.Id == id);

        [Fact]
        public void ModSettingsAreStoredPerModAndReachTheirFieldsAndHooks()
        {
            var type = SampleType("SampleSettings");
            string file = Path.Combine(game.Root, "BepInEx", "config", "CradleLoader", "sample.cfg");
            // The mod's load hook has run once by boot, and its file holds a [Settings] section
            // with each description written as a # comment.
            Assert.Equal(1, Field(type, "LoadedCalls"));
            Assert.Contains("[Settings]", File.ReadAllText(file));
            Assert.Contains("# Whether the sample glows.", File.ReadAllText(file));
            Assert.Equal(new[] { "Glow", "Volume", "Count", "Shape", "Speed", "Greeting" },
                CLAPI.Settings.Groups.Single(g => g.ModId == "sample").Settings.Select(s => s.Id));

            // The settings screen opens (snapshot), a value changes, the screen is left without saving.
            var screen = new UiCFG(null, null, null, null, true, false, null);
            // Glow's new value reaches its field at once. Count's 50 shows as 9 in the field and
            // Greeting keeps "hello", so neither value is taken as given. The change hook has run
            // once by the time of the checks.
            Setting("sample", "Glow").BoxedValue = false;
            Setting("sample", "Count").BoxedValue = 50;
            Setting("sample", "Greeting").BoxedValue = "hello world";
            Assert.Equal(false, Field(type, "Glow"));
            Assert.Equal(9, Field(type, "Count"));
            Assert.Equal("hello", Field(type, "Greeting"));
            Assert.Equal(1, Field(type, "ChangedCalls"));
            // revertData puts back the values from when the screen was built (Glow true, Count 3).
            // Nothing was written, so the file has no "Glow = false".
            screen.revertData();
            Assert.Equal(true, Field(type, "Glow"));
            Assert.Equal(3, Field(type, "Count"));
            Assert.DoesNotContain("Glow = false", File.ReadAllText(file));

            // Changed again and submitted: the file holds the value, and so does a fresh read of it.
            Setting("sample", "Speed").BoxedValue = System.Enum.ToObject(SampleType("SampleSpeed"), 2);
            screen.submitData();
            Assert.Contains("Speed = Fast", File.ReadAllText(file));
            // This revert comes after a submit, so it returns to the submitted state and Speed
            // stays Fast.
            screen.revertData();
            Assert.Equal("Fast", Field(type, "Speed").ToString());
            // Speed is set to number 1 and submitted before the screen is destroyed, so later
            // tests do not read Fast.
            Setting("sample", "Speed").BoxedValue = System.Enum.ToObject(SampleType("SampleSpeed"), 1);
            screen.submitData();
            screen.destruct();
        }

        [Fact]
        public void LoaderSettingsAreTheSameKindOfGroup()
        {
            // The loader's group comes first, with mod id "cl" and its own cl.cfg beside the mods'
            // files.
            Assert.Equal("cl", CLAPI.Settings.Groups.First().ModId);
            Assert.Equal("CradleLoader", CLAPI.Settings.Groups.First().DisplayTitle);
            Assert.True(File.Exists(Path.Combine(game.Root, "BepInEx", "config", "CradleLoader", "cl.cfg")));
            var budget = Setting("cl", "ResFrameBudgetMilliseconds");
            // Storing 40 leaves CLSettings at 16, while 2 passes through unchanged.
            budget.BoxedValue = 40f;
            Assert.Equal(16f, CLSettings.ResFrameBudgetMilliseconds);
            budget.BoxedValue = 2f;
            Assert.Equal(2f, CLSettings.ResFrameBudgetMilliseconds);
        }

        [Fact]
        public void TextsResolveFromBuiltinsPackagesAndTheGameWithLocaleFallback()
        {
            var loc = CLAPI.Localization;
            // Text looks up a "&&" key. A key with no entry comes back as the bare key, as
            // "nothing_here" shows.
            Assert.Equal("CradleLoader", loc.Text("&&cl_name"));
            Assert.Equal("Hello from a package", loc.Text("&&sample_hello"));
            Assert.Equal("Makes it glow\nbrightly", Setting("sample", "Glow").DisplayDescription);
            Assert.Equal("nothing_here", loc.Text("&&nothing_here"));

            // A second Register for the same key does not replace the first: "neutral" is still
            // returned below and "second" never appears.
            loc.Register("test_loc_key", "neutral", new Dictionary<string, string> { ["zh"] = "中文" });
            loc.Register("test_loc_key", "second", null);
            // TX.TxCon and TX.TxConDef are game-wide, so they are saved here and restored in the
            // finally block for later tests.
            var saved = (TX.TxCon, TX.TxConDef);
            try
            {
                // The family "zh-tc" gets the "zh" entry. The family "_" has no entry of its own
                // and gets the neutral text.
                TX.TxCon = new TX.TXFamily("zh-tc");
                Assert.Equal("中文", loc.Text("&&test_loc_key"));
                TX.TxCon = new TX.TXFamily("_");
                Assert.Equal("neutral", loc.Text("&&test_loc_key"));
                // While the family is "_", getTX with these two flags returns the package's
                // Japanese text for sample_hello.
                Assert.Equal("パッケージからこんにちは", TX.getTX("sample_hello", true, true).text);
                // "&&sample_glow_desc" in sample.clang and "sample_glow_desc" in sample.ja.clang are one text.
                Assert.Equal("よく光る", loc.Text("&&sample_glow_desc"));
                // Builtin takes the locale as an argument, so it returns the English text whatever
                // the current family is.
                Assert.Equal("Hello from a package", loc.Builtin("&&sample_hello", "en"));

                // A key the game's own tables hold stays the game's.
                TX.TxCon.O["test_loc_game"] = new TX("test_loc_game");
                TX.TxCon.O["test_loc_game"].setContent("the game's");
                loc.Register("test_loc_game", "mine", null);
                // After the game's table holds the key, the registered "mine" does not replace the
                // game's content.
                Assert.Equal("the game's", loc.Text("&&test_loc_game"));
            }
            finally { (TX.TxCon, TX.TxConDef) = saved; }
        }
    }

    [Collection("live game")]
    public class SettingsScreenTests
    {
        private readonly LiveGame game;

        public SettingsScreenTests(LiveGame game) => this.game = game;

        /// <summary>The game's settings screen, opened by the title's options button.</summary>
        private UiCFG OpenScreen()
        {
            // The screen always opens from the title. The options entry is found by its title key,
            // not by a fixed index.
            game.ToTitle();
            var menu = LiveGame.Title.RTopCateg;
            menu.setValue(Enumerable.Range(0, menu.Length).First(i => menu.Get(i).title == "&&btn_option"));
            game.Frames(1);
            return LiveGame.Title.Cfg;
        }

        /// <summary>
        /// A frame is pumped after each click so that rows built by the click exist before the next
        /// lookup.
        /// </summary>
        private void Click(aBtn button)
        {
            button.executeClick();
            game.Frames(1);
        }

        /// <summary>
        /// Single throws unless exactly one live button has the name, so every lookup also checks
        /// that the name is unique.
        /// </summary>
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
                // Mod entry buttons are named plrs_mods_btn_ followed by their index, in the order
                // the groups are listed.
                Assert.Equal(new[] { "CradleLoader", "Sample" }, new[] { Named("plrs_mods_btn_0").skin_title, Named("plrs_mods_btn_1").skin_title });
                // A setting's row is named after the mod id and setting id, and this on/off row
                // shows its value as ON.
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
                // The prompt has four boxes, and index 3 is the one that resets the mods' groups.
                Assert.Equal(4, cfg.BConResetChecks.Length);
                cfg.BConResetChecks.Get(3).SetChecked(true);
                // The prompt's own confirm button.
                Assert.True(cfg.BConResetU.Get(0).executeClick());
                Assert.Equal(3, Sample("Count"));
                Assert.Equal(4f, CradleLoader.Settings.CLSettings.ResFrameBudgetMilliseconds);
            }
            finally
            {
                // The stored budget goes back to 2 here so a failed assertion cannot leave 4
                // behind for later tests.
                CLAPI.Settings.Groups.Single(g => g.ModId == "cl").Settings.Single(d => d.Id == "ResFrameBudgetMilliseconds").BoxedValue = 2f;
                // Cancel leaves the options screen.
                IN.cancel_pd = true;
                game.Frames(1);
                IN.cancel_pd = false;
            }
        }
    }

    [Collection("live game")]
    public class ZipInstallTests
    {
        /// <summary>
        /// The fixture is taken only to join the collection. Each test builds its own GameFolder.
        /// </summary>
        public ZipInstallTests(LiveGame game) { }

        private static string Zip(string dir, string name, params (string Path, string Text)[] files)
        {
            string path = Path.Combine(dir, name);
            // Any archive from an earlier call is deleted first, because ZipArchiveMode.Create
            // needs a new file. Each entry holds its text as UTF-8.
            File.Delete(path);
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (var (entry, text) in files)
            {
                using var stream = zip.CreateEntry(entry).Open();
                stream.Write(Encoding.UTF8.GetBytes(text));
            }
            return path;
        }

        /// <summary>
        /// Passes the game version "0.31a", the folder's Mods directory, a work directory under its
        /// state directory, "conflicting" in both id lists, and installed versions of 1.0.0 for
        /// conflicting and base.
        /// </summary>
        private static ZipAnalysis Analyze(GameFolder folder, string zip) =>
            ModZipInstaller.Analyze(zip, "0.31a", folder.Mods, Path.Combine(folder.StateDir, "install-tmp"),
                new[] { "conflicting" }, new[] { "conflicting" }, new Dictionary<string, string> { ["conflicting"] = "1.0.0", ["base"] = "1.0.0" });

        /// <summary>
        /// BuildInstallMessage is private and static, so it is invoked by reflection to get the
        /// prompt text.
        /// </summary>
        private static string Prompt(ZipAnalysis analysis) =>
            (string)typeof(CLManagementUI).GetMethod("BuildInstallMessage", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { analysis });

        [Fact]
        public void ArchivesArePlannedInstalledAndDiscarded()
        {
            using var folder = new GameFolder();
            string zip = Zip(folder.Root, "mods.zip",
                ("Zipped/About/About.xml", GameFolder.About("zipped", "1.0.0", null, ("base", "2.0.0"), ("absent", null))),
                ("Zipped/Assemblies/Zipped.dll", "code"),
                ("Again/About/About.xml", GameFolder.About("zipped", "0.9.0")),
                ("Old/About/About.xml", GameFolder.About("old", "1.0.0", "0.20a")),
                ("Conflicting/About/About.xml", GameFolder.About("conflicting")),
                ("Broken/About/About.xml", "<Mod"),
                ("loose.dll", "x"));
            // "Again" repeats the id zipped and gives DuplicateId. "Old" names game version 0.20a
            // and gives OtherGameVersion. The unclosed XML gives InvalidPackage and the root dll
            // gives LooseAssembly, so only two packages remain.
            var analysis = Analyze(folder, zip);
            Assert.Equal(new[] { "conflicting", "zipped" }, analysis.Packages.Select(p => p.Id));
            var zipped = analysis.Packages[1];
            Assert.Equal(ZipPackageAction.New, zipped.Action);
            Assert.True(zipped.HasCode);
            // zipped needs base 2.0.0 while 1.0.0 is installed, so base is outdated. It also names
            // "absent", which is not installed, so that dependency is missing.
            Assert.Equal(new[] { "absent" }, zipped.MissingDependencies);
            Assert.Equal("1.0.0", zipped.OutdatedDependencies.Single().InstalledVersion);
            Assert.True(analysis.Packages[0].ConflictsWithPlugin);
            Assert.Equal(new[] { ZipNoteKind.LooseAssembly, ZipNoteKind.InvalidPackage, ZipNoteKind.OtherGameVersion, ZipNoteKind.DuplicateId },
                analysis.Notes.Select(n => n.Kind));
            Assert.Contains("loose.dll, 1", CLManagementUI.Describe(analysis.Notes[0], "mods.zip"));
            Assert.All(analysis.Notes, n => Assert.DoesNotContain("&&", CLManagementUI.Describe(n, "mods.zip")));
            Assert.Contains("4 more", Prompt(analysis));

            // Discard removes the work directory after Install. The new package is written to Mods
            // as one zipped.cmod file.
            var result = ModZipInstaller.Install(analysis, folder.Mods);
            ModZipInstaller.Discard(analysis);
            Assert.Equal(2, result.Installed.Count);
            Assert.True(File.Exists(Path.Combine(folder.Mods, "zipped.cmod")));
            Assert.False(Directory.Exists(analysis.WorkDir));

            // The same id again: reinstall, a newer and an older version over the installed one.
            foreach (var (version, action) in new[] { ("1.0.0", ZipPackageAction.Reinstall), ("1.2.0", ZipPackageAction.Update), ("0.5.0", ZipPackageAction.Downgrade) })
            {
                var again = Analyze(folder, Zip(folder.Root, "again.zip", ("About/About.xml", GameFolder.About("zipped", version))));
                Assert.Equal(action, again.Packages.Single().Action);
                Assert.Equal(Path.Combine(folder.Mods, "zipped.cmod"), again.Packages.Single().Replaces.Single());
                Assert.DoesNotContain("&&", Prompt(again));
                ModZipInstaller.Discard(again);
            }
        }

        [Fact]
        public void ArchivesWithNothingToInstallSayWhy()
        {
            using var folder = new GameFolder();
            // A text file with a .zip name gives NotAZip.
            File.WriteAllText(Path.Combine(folder.Root, "text.zip"), "not a zip");
            var cases = new Dictionary<ZipNoteKind, string>
            {
                [ZipNoteKind.NotAZip] = Path.Combine(folder.Root, "text.zip"),
                [ZipNoteKind.NoPackage] = Zip(folder.Root, "readme.zip", ("readme.txt", "hi")),
                [ZipNoteKind.UnsafePath] = Zip(folder.Root, "unsafe.zip", ("../evil/About/About.xml", GameFolder.About("evil"))),
                [ZipNoteKind.LoaderFiles] = Zip(folder.Root, "loader.zip", ("BepInEx/plugins/CradleLoader.dll", "x"), ("Mod/About/About.xml", GameFolder.About("mod"))),
            };
            foreach (var (kind, zip) in cases)
            {
                var analysis = Analyze(folder, zip);
                Assert.Empty(analysis.Packages);
                Assert.Equal(kind, analysis.Notes.Single().Kind);
                string text = CLManagementUI.Describe(analysis.Notes.Single(), Path.GetFileName(zip));
                // No note text keeps a raw "&&" key, so every note kind has a text of its own.
                Assert.DoesNotContain("&&", text);
                ModZipInstaller.Discard(analysis);
            }
            // A TooLarge note built with null still names the archive in its text.
            Assert.Contains("big.zip", CLManagementUI.Describe(new ZipNote(ZipNoteKind.TooLarge, null), "big.zip"));
        }
    }
}
