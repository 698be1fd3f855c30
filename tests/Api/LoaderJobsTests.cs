/*
 * The loader's own jobs, each run from the stand-in game's start in a game folder of its own:
 * tracking mod packages at run time, the error log, the game version gate and the update check
 * (a manifest served on this machine through the UnityWebRequest stand-in's host setting).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CradleLoader.Infra;
using CradleLoader.Settings;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace CradleLoader.Tests.Api
{
    /// <summary>
    /// Each test builds its own GameFolder, which is disposed at the end of the test.
    /// </summary>
    public class LoaderJobsTests
    {
        [Fact]
        public void EachPackageEndsInItsStateWithItsReason()
        {
            using var game = new GameFolder();
            game.PackSampleMod();
            // The .disabled suffix leaves the package Disabled, so "chain", which depends on it,
            // is NotLoaded.
            game.Pack("off.cmod.disabled", GameFolder.About("off"));
            // An About.xml whose Mod element has no Id makes the package Invalid.
            game.Pack("bad.cmod", new Dictionary<string, byte[]> { ["About/About.xml"] = Encoding.UTF8.GetBytes("<Mod Version=\"1.0.0\"/>") });
            game.Pack("one.cmod", GameFolder.About("cyc.one", dependencies: ("cyc.two", null)));
            // Each depends on the other, so the pair is reported as a circular dependency.
            game.Pack("two.cmod", GameFolder.About("cyc.two", dependencies: ("cyc.one", null)));
            game.Pack("lonely.cmod", GameFolder.About("lonely", dependencies: ("absent", null)));
            // Requires sample 2.0.0 or later while the sample mod is 1.0.0.
            game.Pack("needy.cmod", GameFolder.About("needy", dependencies: ("sample", "2.0.0")));
            game.Pack("chain.cmod", GameFolder.About("chain", dependencies: ("off", null)));
            game.Pack("clash.cmod", GameFolder.About("clash"));
            // Found before the package's generated plugin, so the chainloader keeps this one.
            Directory.CreateDirectory(Path.Combine(game.Plugins, "A"));
            // A plugin DLL with the same id makes the "clash" package Invalid.
            File.WriteAllBytes(Path.Combine(game.Plugins, "A", "clash.dll"), GameFolder.PluginLibrary("clash"));

            // Each script line is one command: the package table, a property read and a method
            // call.
            var log = game.Start("mods\nget CLAPI.Modules.PluginAssemblies\ncall CLAPI.Modules.IsLoaded sample\n");

            // \r is removed so the expected text matches on either line ending.
            Assert.Contains("| Packages:\n|      bad  [Invalid]\n|       The Mod element has no Id attribute.\n" +
                "|   chain 1.0.0  chain  [NotLoaded]\n|       Dependency 'off' was not loaded (Disabled).\n" +
                "|   clash 1.0.0  clash  [Invalid]\n|       Id 'clash' is already used by the BepInEx plugin 'clash'.\n" +
                "|   lonely 1.0.0  lonely  [NotLoaded]\n|       Missing dependency 'absent'.\n" +
                "|   needy 1.0.0  needy  [NotLoaded]\n|       Requires 'sample' >=2.0.0, but version 1.0.0 is installed.\n" +
                "|   off 1.0.0  off  [Disabled]\n" +
                "|   cyc.one 1.0.0  cyc.one  [Failed]\n|       Circular dependency between cyc.one, cyc.two: these packages cannot be loaded.\n" +
                "|   sample 1.0.0  Sample  [Loaded]\n", log.Replace("\r", ""));
            // The seven not loaded are bad, chain, clash, lonely, needy, cyc.one and cyc.two.
            Assert.Contains("[CradleLoader] Mod packages: 1 loaded, 1 disabled, 7 not loaded.", log);
            // The generated plugin derives from the entry class in the package's own DLL, which resolves and is the package's.
            Assert.Contains("] SampleMod, Version=1.0.0.0", log);
            // The sample mod's data is loaded exactly once.
            Assert.Single(log.Split('\n'), l => l.Contains("sample: data loaded"));
            // The answer of the IsLoaded call for "sample".
            Assert.Contains("| true", log);
        }

        [Fact]
        public void ErrorsAreGroupedCountedAndCreditedFromEverySource()
        {
            using var game = new GameFolder();
            game.PackSampleMod();

            // The "errors" command prints the grouped list before the unhandled fault is raised.
            var log = game.Start("call SampleMod.Faults.Guarded 3\ncall SampleMod.Faults.Reported\ncall SampleMod.Faults.Logged\nerrors\ncall SampleMod.Faults.Unhandled\n");

            // Three guarded runs of the same fault become one group counted ×3.
            Assert.Contains("|   [Sample] InvalidOperationException: sample fault (running the sample fault) ×3", log);
            Assert.Contains("|   [Sample] FormatException: sample report (reading the sample)", log);
            Assert.Contains("|   [Sample faults] ArgumentException: sample logged (logged by Sample faults)", log);
            Assert.Contains("|   [Sample faults] PluginReportedError: sample fatal (logged as fatal by Sample faults)", log);
            // That plain error is not listed among the groups.
            Assert.DoesNotContain("sample plain error (", log);
            // The full report is written once, on the first sighting.
            Assert.Single(log.Split('\n'), l => l.Contains("[Sample] Error while running the sample fault"));
            Assert.Contains("[Sample] Error while running on a background thread (unhandled)\nSystem.NotSupportedException: sample unhandled", log.Replace("\r", ""));
        }

        [Fact]
        public void AnotherGameVersionShowsTheNoticeAndLoadsNothingAfterTheCheck()
        {
            using var game = new GameFolder();
            game.PackSampleMod();
            // The text of the notice's button, clicked by the script.
            const string proceed = "不加载摇篮模组继续 / Continue without CradleLoader";

            // The extra arguments make the game report version 0.32b.
            var log = game.Start($"get CradleLoader.Infra.GameVersionGuard.NoticeDismissed\ncall UnityEngine.GUI.Click \"{proceed}\"\n" +
                "get CradleLoader.Infra.GameVersionGuard.NoticeDismissed\n", "--game-version", "0.32b");

            Assert.Contains("[CradleLoader] Game version mismatch: built for 0.31a, running 0.32b. CradleLoader will not load.", log);
            // The notice's button took the click.
            Assert.Contains("| false\n| (done)\n| true", log.Replace("\r", ""));
            // None of the markers of later loader stages appear.
            foreach (var after in new[] { "Harmony patch classes", "[CradleLoader] Mod packages:", "[CLSaveData]", "Update check", "data loaded" })
                Assert.DoesNotContain(after, log);
        }

        [Fact]
        public void AnUnstampedBuildWarnsAndLoads()
        {
            // The loader built without its game-version stamp, from a copy of the sources, so this
            // tree's own build stays as it is.
            var copy = Directory.CreateTempSubdirectory("cl-unstamped-").FullName;
            try
            {
                // Only these three folders and the props file are copied, so the build runs in the
                // copy.
                foreach (var part in new[] { "CradleLoader", "CradleLoader.Preloader", "stubs" })
                    CopySources(Path.Combine(GameFolder.Repo, part), Path.Combine(copy, part));
                File.Copy(Path.Combine(GameFolder.Repo, "Directory.Build.props"), Path.Combine(copy, "Directory.Build.props"));
                var build = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
                // dotnet build of the host project with StampGameVersion=false.
                foreach (var argument in new[] { "build", Path.Combine(copy, "stubs", "Host", "Host.csproj"), "-p:StampGameVersion=false" }) build.ArgumentList.Add(argument);
                using (var process = Process.Start(build))
                {
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    // The build output becomes the failure message if the build fails.
                    Assert.True(process.ExitCode == 0, output);
                }
                // The last folder of the test's own output path, used to find the copy's build
                // output folder of the same name.
                var here = new DirectoryInfo(AppContext.BaseDirectory);
                using var game = new GameFolder { Host = Path.Combine(copy, "stubs", "Host", "bin", "Debug", here.Name, "Host.dll") };
                game.PackSampleMod();

                var log = game.Start("mods\n");

                // "?" stands for the missing stamp; loading still goes on, as the next checks
                // show.
                Assert.Contains("[CradleLoader] Could not verify the game version (built for ?, running 0.31a).", log);
                Assert.Contains("Harmony patch classes, 0 failed.", log);
                Assert.Contains("|   sample 1.0.0  Sample  [Loaded]", log);
            }
            finally { Directory.Delete(copy, true); }
        }

        /// <summary>
        /// Recursive copy that skips bin and obj, so no build output is copied.
        /// </summary>
        private static void CopySources(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var dir in Directory.GetDirectories(from))
                if (Path.GetFileName(dir) is not ("bin" or "obj")) CopySources(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }

    /// <summary>
    /// The update check. In the live game's collection, so the setting that sends the manifest's
    /// host to this machine never reaches the live game's own start.
    /// </summary>
    [Collection("live game")]
    public class UpdateCheckTests
    {
        /// <summary>
        /// Takes the fixture only to join the collection.
        /// </summary>
        public UpdateCheckTests(LiveGame game) { }

        [Fact]
        public void NewerManifestIsAvailableWithItsPageAndTheNotesForTheLocale()
        {
            using var server = new ManifestServer("{\"version\":\"1.2.0-beta\",\"page\":\"https://example.org/cl\",\"notes\":{\"en\":\"English notes\",\"ja\":\"Japanese notes\"}}");
            using var game = new GameFolder();
            // Commands the game runs from a file: wait, then read the check's results.
            var script = Path.Combine(game.Root, "after-check.txt");
            File.WriteAllText(script, "wait 60\nget CradleLoader.Infra.UpdateCheck.Available\nget CradleLoader.Infra.UpdateCheck.Latest\n" +
                "get CradleLoader.Infra.UpdateCheck.PageUrl\ncall CradleLoader.Infra.UpdateCheck.Notes ja\ncall CradleLoader.Infra.UpdateCheck.Notes zh-CN\n");

            // The process environment variable maps the manifest host to the local server and is
            // removed in the finally block below.
            Environment.SetEnvironmentVariable("UNITY_WEBREQUEST_HOSTS", "cradleloader.example=" + server.Address);
            string log;
            // Blank lines keep the game running while the script waits.
            try { log = game.Start($"run {script}\n" + new string('\n', 90)); }
            finally { Environment.SetEnvironmentVariable("UNITY_WEBREQUEST_HOSTS", null); }

            // Other starts running meanwhile may ask too (they inherit the setting).
            Assert.Contains("/api/cradleloader/latest.json", server.Requested);
            Assert.Contains("[CradleLoader] A newer version is available: 1.2.0-beta (running 1.1.0).", log);
            // Keeps only answer lines starting with "| ", dropping those starting with "| >".
            var answers = string.Join("\n", log.Replace("\r", "").Split('\n').Where(l => l.StartsWith("| ") && !l.StartsWith("| >")));
            // The Japanese notes answer "ja"; "zh-CN" gets the English notes.
            Assert.Contains("| true\n| \"1.2.0-beta\"\n| \"https://example.org/cl\"\n| \"Japanese notes\"\n| \"English notes\"", answers);
        }

        /// <summary>Serves one manifest text on 127.0.0.1 and records the paths asked for.</summary>
        internal sealed class ManifestServer : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();

            public ManifestServer(string manifest)
            {
                Manifest = manifest;
                // The listener takes a port that FreePort found free a moment earlier.
                Address = "127.0.0.1:" + FreePort();
                listener.Prefixes.Add($"http://{Address}/");
                listener.Start();
                // A background thread does not keep the test process alive.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            public string Address { get; }
            public string Manifest { get; set; }
            public List<string> Requested { get; } = new List<string>();

            public static int FreePort()
            {
                // Binding port 0 lets the system pick a free port, which is read and then
                // released.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                return port;
            }

            private void Serve()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContext throws once the listener is closed, which ends the serving
                    // thread.
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    lock (Requested) Requested.Add(context.Request.Url.AbsolutePath);
                    // Read for each request, so changing Manifest changes the next answer.
                    var body = Encoding.UTF8.GetBytes(Manifest);
                    // A client that has gone (a start that already quit) must not end the test run.
                    try { context.Response.OutputStream.Write(body); context.Response.Close(); }
                    catch (Exception) { }
                }
            }

            /// <summary>
            /// Closing stops listening and so ends the Serve loop.
            /// </summary>
            public void Dispose() => listener.Close();
        }

        [Fact]
        public void OlderMalformedOrUnreachableManifestOrTheCheckOffLeavesNoUpdate()
        {
            using var server = new ManifestServer("{\"version\":\"1.0.9\"}");
            try
            {
                // The in-process host override sends requests from this process to the server.
                UnityWebRequest.HostOverrides["cradleloader.example"] = server.Address;
                // 1.0.9 is older than the running 1.1.0.
                Check();
                // The JSON is cut off, so it cannot be parsed.
                server.Manifest = "{\"version\": 1.3";
                Check();
                // With checking turned off, the next run is expected to send no request.
                CLSettings.CheckForUpdates = false;
                Check();
                CLSettings.CheckForUpdates = true;
                // A port nobody is listening on makes the manifest unreachable.
                UnityWebRequest.HostOverrides["cradleloader.example"] = "127.0.0.1:" + ManifestServer.FreePort();
                Check();
            }
            finally
            {
                CLSettings.CheckForUpdates = true;
                UnityWebRequest.HostOverrides.Remove("cradleloader.example");
            }
            // Only the first two checks reach this server: the third sends nothing and the fourth
            // goes to another port.
            Assert.Equal(2, server.Requested.Count);
            Assert.False(UpdateCheck.Available);
            Assert.Null(UpdateCheck.Latest);
        }

        // Runs the check to its end, waiting out each request it yields.
        private static void Check()
        {
            // Run returns an enumerator that is stepped to its end here.
            var run = UpdateCheck.Run();
            // While the current step is an unfinished AsyncOperation, polls every 5 ms before
            // moving on.
            while (run.MoveNext())
                while (run.Current is AsyncOperation { isDone: false }) Thread.Sleep(5);
        }
    }
}
