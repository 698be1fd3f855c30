/*
 * The preloader's jobs, each run from the stand-in game's start with a Mods/ folder made for the
 * test: installing packages, keeping, reinstalling and sweeping installs, recording packages that
 * can't install, applying plugin toggles, and refusing every install on another game version.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CradleLoader.Loader.Packages;
using Xunit;

namespace CradleLoader.Tests.Preloader
{
    /// <summary>
    /// Every test builds its own GameFolder, packs mods into its Mods folder, and calls Start one
    /// or more times. It then checks the plugin folders, the content under StateDir, the recorded
    /// state and the console Output. The using disposes the folder when the test ends.
    /// </summary>
    public class PreloaderJobsTests
    {
        [Fact]
        public void PackageIsInstalledIntoPluginAndContentFoldersAndRecorded()
        {
            using var game = new GameFolder();
            game.Pack("alpha.cmod", GameFolder.About("alpha", gameVersion: "0.31a"), "AlphaLib");
            // beta has no assemblies and declares a dependency on alpha at "1.0.0", which the
            // record keeps as the range ">=1.0.0".
            game.Pack("beta", GameFolder.About("beta", dependencies: ("alpha", "1.0.0")));

            game.Start();

            var pluginDir = Path.Combine(game.Plugins, "CradleLoader.Mods", "alpha");
            Assert.True(File.Exists(Path.Combine(pluginDir, "AlphaLib.dll")));
            // Besides the package's own assemblies, each package gets a generated plugin named
            // cmod.<id>.dll, so even beta, which has no assemblies, has one.
            Assert.True(File.Exists(Path.Combine(pluginDir, "cmod.alpha.dll")));
            Assert.True(File.Exists(Path.Combine(game.Plugins, "CradleLoader.Mods", "beta", "cmod.beta.dll")));
            // Content is copied to StateDir/content/<kind>/<package id>/, keeping the paths it has
            // inside the package.
            Assert.Equal("hello", File.ReadAllText(Path.Combine(game.StateDir, "content", "Texts", "alpha", "hello.txt")));
            Assert.True(File.Exists(Path.Combine(game.StateDir, "content", "Res", "beta", "img", "a.png")));
            var alpha = game.Package("alpha");
            Assert.Equal(ModRecordState.Installed, alpha.State);
            Assert.Contains("AlphaLib.dll", alpha.Install.Assemblies);
            Assert.Equal(">=1.0.0", game.Package("beta").Dependencies.Single().VersionRange);
            Assert.Contains("Mod packages: 2 ready (2 installed or updated this time, 0 unchanged)", game.Output);
            // The generated plugin is what the chainloader finds for the package.
            Assert.Contains("[alpha 1.0.0]", game.Output);
        }

        [Fact]
        public void LaterStartsKeepUnchangedInstallsReinstallChangedOnesAndSweepRemovedOnes()
        {
            using var game = new GameFolder();
            game.Pack("alpha.cmod", GameFolder.About("alpha"), "AlphaLib");
            var beta = game.Pack("beta.cmod", GameFolder.About("beta"));
            // A compiled mod: its classes derive from System.Object of the game's core library.
            game.PackSampleMod();
            game.Start();
            var generated = Path.Combine(game.Plugins, "CradleLoader.Mods", "alpha", "cmod.alpha.dll");
            // The write time is kept so the next check can show that a second start leaves the
            // generated plugin untouched.
            var written = File.GetLastWriteTimeUtc(generated);

            game.Start();
            // Three ready: alpha, beta and the compiled sample mod, none of them changed since the
            // first start.
            Assert.Contains("Mod packages: 3 ready (0 installed or updated this time, 3 unchanged)", game.Output);
            Assert.DoesNotContain("cannot find System.Object", game.Output);
            Assert.Equal(written, File.GetLastWriteTimeUtc(generated));

            // Repacking alpha as 1.1.0 and deleting beta's archive gives 2 ready: alpha
            // reinstalled and the sample mod unchanged, while beta's plugin and content folders
            // are swept.
            game.Pack("alpha.cmod", GameFolder.About("alpha", "1.1.0"), "AlphaLib");
            File.Delete(beta);
            game.Start();
            Assert.Contains("Mod packages: 2 ready (1 installed or updated this time, 1 unchanged)", game.Output);
            Assert.Equal("1.1.0", game.Package("alpha").Version);
            Assert.False(Directory.Exists(Path.Combine(game.Plugins, "CradleLoader.Mods", "beta")));
            Assert.False(Directory.Exists(Path.Combine(game.StateDir, "content", "Res", "beta")));
        }

        [Fact]
        public void PackagesThatCannotInstallAreRecordedWithTheirStateAndProblem()
        {
            using var game = new GameFolder();
            // The .disabled suffix makes the package recorded as Disabled and not installed.
            game.Pack("off.cmod.disabled", GameFolder.About("off"));
            // An About.xml that has only a Version attribute is rejected with a Manifest problem.
            game.Pack("bad.cmod", new Dictionary<string, byte[]> { ["About/About.xml"] = Encoding.UTF8.GetBytes("<Mod Version=\"1.0.0\"/>") });
            // A .cmod that is not a zip archive is recorded with a BrokenFile problem.
            File.WriteAllText(Path.Combine(game.Mods, "broken.cmod"), "not a zip");
            // one and two depend on each other, so both are marked Failed with Cycle, and neither
            // gets a plugin folder.
            game.Pack("one.cmod", GameFolder.About("cyc.one", dependencies: ("cyc.two", null)));
            game.Pack("two.cmod", GameFolder.About("cyc.two", dependencies: ("cyc.one", null)));
            // Two packages share the id "dup"; the 2.0.0 package is the one recorded.
            game.Pack("dup-old.cmod", GameFolder.About("dup", "1.0.0"));
            game.Pack("dup-new.cmod", GameFolder.About("dup", "2.0.0"));
            // A package made for another game version is left out of the records altogether, while
            // 0.31a on alpha in the first test installs.
            game.Pack("old.cmod", GameFolder.About("oldgame", gameVersion: "0.30b"));
            game.Pack("lonely.cmod", GameFolder.About("lonely", dependencies: ("absent", "2.0.0")));

            game.Start();
            var state = game.State();

            Assert.Equal(ModRecordState.Disabled, game.Package("off").State);
            var bad = state.Packages.Single(p => p.SourcePath.EndsWith("bad.cmod"));
            Assert.Equal((ModRecordState.Invalid, ModProblemKind.Manifest), (bad.State, bad.ProblemKind));
            var broken = state.Packages.Single(p => p.SourcePath.EndsWith("broken.cmod"));
            Assert.Equal((ModRecordState.Invalid, ModProblemKind.BrokenFile), (broken.State, broken.ProblemKind));
            Assert.All(new[] { "cyc.one", "cyc.two" }, id => Assert.Equal((ModRecordState.Failed, ModProblemKind.Cycle), (game.Package(id).State, game.Package(id).ProblemKind)));
            Assert.Equal("2.0.0", game.Package("dup").Version);
            Assert.DoesNotContain(state.Packages, p => p.Id == "oldgame");
            // A missing dependency does not stop the install: the chainloader refuses the plugin.
            Assert.Equal(ModRecordState.Installed, game.Package("lonely").State);
            Assert.Contains("Could not load [lonely 1.0.0]", game.Output);
            Assert.False(Directory.Exists(Path.Combine(game.Plugins, "CradleLoader.Mods", "cyc.one")));
        }

        [Fact]
        public void SymbolsFollowTheirOwnAssemblyWhenAnotherPackageProvidesANameFirst()
        {
            using var game = new GameFolder();
            // first provides Foo and Bar.Core. second ships its own copies of both, plus Foo.Core
            // with a pdb and a Bar.Core mdb.
            game.Pack("first.cmod", new Dictionary<string, byte[]>
            {
                ["About/About.xml"] = Encoding.UTF8.GetBytes(GameFolder.About("first")),
                ["Assemblies/Foo.dll"] = GameFolder.Library("Foo"),
                ["Assemblies/Bar.Core.dll"] = GameFolder.Library("Bar.Core"),
            });
            game.Pack("second.cmod", new Dictionary<string, byte[]>
            {
                ["About/About.xml"] = Encoding.UTF8.GetBytes(GameFolder.About("second", dependencies: ("first", null))),
                ["Assemblies/Foo.dll"] = GameFolder.Library("Foo"),
                ["Assemblies/Foo.Core.dll"] = GameFolder.Library("Foo.Core"),
                ["Assemblies/Foo.Core.pdb"] = new byte[] { 1 },
                ["Assemblies/Bar.Core.dll"] = GameFolder.Library("Bar.Core"),
                ["Assemblies/Bar.Core.dll.mdb"] = new byte[] { 2 },
            });

            game.Start();

            var second = Path.Combine(game.Plugins, "CradleLoader.Mods", "second");
            Assert.True(File.Exists(Path.Combine(second, "Foo.Core.pdb")));
            // Symbol files follow their assembly: Foo.Core.pdb is copied with Foo.Core, while
            // Bar.Core.dll.mdb is dropped along with the skipped Bar.Core.
            Assert.False(File.Exists(Path.Combine(second, "Bar.Core.dll.mdb")));
            Assert.False(File.Exists(Path.Combine(second, "Foo.dll")));
            // The names already provided by first are recorded as skipped for second.
            Assert.Equal(new[] { "Bar.Core", "Foo" }, game.Package("second").Install.SkippedAssemblies.OrderBy(n => n));
        }

        [Fact]
        public void PluginToggleRequestsAreAppliedAndThePluginListIsRecorded()
        {
            using var game = new GameFolder();
            Directory.CreateDirectory(Path.Combine(game.Plugins, "Tools"));
            File.WriteAllBytes(Path.Combine(game.Plugins, "Tools", "x.dll"), GameFolder.PluginLibrary("tools.x"));
            // y starts disabled, and its plugin depends on tools.x at ">=1.0.0".
            File.WriteAllBytes(Path.Combine(game.Plugins, "y.dll.disabled"), GameFolder.PluginLibrary("tools.y", "2.0.0", ("tools.x", ">=1.0.0")));
            game.Start();
            Assert.Contains("tools.x awake", game.Output);

            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(game.StateDir);
            var toggles = Path.Combine(game.StateDir, "plugin-toggles.xml");
            // Keys are paths relative to the plugins folder, written with a forward slash and
            // without the .disabled suffix.
            PluginToggleFile.Write(toggles, new Dictionary<string, bool> { ["Tools/x.dll"] = false, ["y.dll"] = true });
            game.Start();

            // The toggles are applied by renaming: x gains the .disabled suffix and y loses it,
            // and the request file is deleted once it has been applied.
            Assert.True(File.Exists(Path.Combine(game.Plugins, "Tools", "x.dll.disabled")));
            Assert.True(File.Exists(Path.Combine(game.Plugins, "y.dll")));
            Assert.False(File.Exists(toggles));
            Assert.DoesNotContain("tools.x awake", game.Output);
            // y needs x, which is now off.
            Assert.DoesNotContain("tools.y awake", game.Output);
            // The recorded plugin list keeps each file's enabled flag and each plugin's version
            // and dependencies.
            var plugins = game.State().Plugins;
            var x = plugins.Single(p => p.Plugins.Any(r => r.Guid == "tools.x"));
            Assert.False(x.Enabled);
            var y = plugins.Single(p => p.Plugins.Any(r => r.Guid == "tools.y")).Plugins.Single();
            Assert.Equal(("2.0.0", "tools.x"), (y.Version, y.Dependencies.Single().Guid));
        }

        [Fact]
        public void AnotherGameVersionSweepsEveryInstallAndRecordsTheMismatch()
        {
            using var game = new GameFolder();
            game.Pack("alpha.cmod", GameFolder.About("alpha"), "AlphaLib");
            game.Start();
            Assert.True(Directory.Exists(Path.Combine(game.Plugins, "CradleLoader.Mods", "alpha")));

            // A different game version passed on the command line makes the start remove every
            // install and record the mismatch.
            game.Start("", "--game-version", "0.32b");

            Assert.True(game.State().GameVersionMismatch);
            Assert.Empty(game.State().Packages);
            Assert.False(Directory.Exists(Path.Combine(game.Plugins, "CradleLoader.Mods", "alpha")));
            Assert.False(Directory.Exists(Path.Combine(game.StateDir, "content", "Res", "alpha")));
            Assert.Contains("No mod package is installed this session", game.Output);
        }
    }
}
