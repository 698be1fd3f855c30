/*
 * Issue 5, job 3: installing mod packages from an archive. ModZipInstaller.Analyze plans each
 * package found (New, Update, Reinstall, Downgrade) with its warnings and notes, Install puts it
 * into the Mods folder and Discard drops the work folder; the window's install prompt describes
 * every note in the loaded texts.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using CradleLoader.Loader;
using CradleLoader.Loader.Packages;
using Xunit;

namespace CradleLoader.Tests.LoaderUi
{
    [Collection("live game")]
    public class ZipInstallTests
    {
        public ZipInstallTests(LiveGame game) { }

        private static string Zip(string dir, string name, params (string Path, string Text)[] files)
        {
            string path = Path.Combine(dir, name);
            File.Delete(path);
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (var (entry, text) in files)
            {
                using var stream = zip.CreateEntry(entry).Open();
                stream.Write(Encoding.UTF8.GetBytes(text));
            }
            return path;
        }

        private static ZipAnalysis Analyze(GameFolder folder, string zip) =>
            ModZipInstaller.Analyze(zip, "0.31a", folder.Mods, Path.Combine(folder.StateDir, "install-tmp"),
                new[] { "conflicting" }, new[] { "conflicting" }, new Dictionary<string, string> { ["conflicting"] = "1.0.0", ["base"] = "1.0.0" });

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
            var analysis = Analyze(folder, zip);
            Assert.Equal(new[] { "conflicting", "zipped" }, analysis.Packages.Select(p => p.Id));
            var zipped = analysis.Packages[1];
            Assert.Equal(ZipPackageAction.New, zipped.Action);
            Assert.True(zipped.HasCode);
            Assert.Equal(new[] { "absent" }, zipped.MissingDependencies);
            Assert.Equal("1.0.0", zipped.OutdatedDependencies.Single().InstalledVersion);
            Assert.True(analysis.Packages[0].ConflictsWithPlugin);
            Assert.Equal(new[] { ZipNoteKind.LooseAssembly, ZipNoteKind.InvalidPackage, ZipNoteKind.OtherGameVersion, ZipNoteKind.DuplicateId },
                analysis.Notes.Select(n => n.Kind));
            Assert.Contains("loose.dll, 1", CLManagementUI.Describe(analysis.Notes[0], "mods.zip"));
            Assert.All(analysis.Notes, n => Assert.DoesNotContain("&&", CLManagementUI.Describe(n, "mods.zip")));
            Assert.Contains("4 more", Prompt(analysis));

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
                Assert.DoesNotContain("&&", text);
                ModZipInstaller.Discard(analysis);
            }
            Assert.Contains("big.zip", CLManagementUI.Describe(new ZipNote(ZipNoteKind.TooLarge, null), "big.zip"));
        }
    }
}
