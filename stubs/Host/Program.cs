/*
 * Stand-in for the game's executable with BepInEx: the start of this project. It lays out a game
 * folder, installs the built loader into it as a user would, runs the patchers, then the
 * chainloader, and pumps Unity frames. Each line of standard input goes to the developer console;
 * the end of input quits. Of the game itself the host does only what the Unity player does: it
 * loads the first scene of the build (SceneManager.LoadScene(0)); the game's own stand-in runs
 * from there (its title, new game, world, save and quit).
 *
 *   dotnet run --project stubs/Host -- <game folder> [--game-version 0.31a]
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Preloader.Core.Patching;
using BepInEx.Unity.Mono.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var positional = args.Where((a, i) => !a.StartsWith("--") && (i == 0 || !args[i - 1].StartsWith("--"))).ToList();
            if (positional.Count != 1)
            {
                Console.Error.WriteLine("usage: Host <game folder> [--game-version <version>]");
                return 2;
            }
            var versionAt = Array.IndexOf(args, "--game-version");
            if (versionAt >= 0 && versionAt + 1 < args.Length) UnityEngine.Application.version = args[versionAt + 1];

            var game = new Game(positional[0]);
            game.Boot();
            game.Run(Console.In);
            return 0;
        }
    }

    /// <summary>One run of the stand-in game in a game folder.</summary>
    public sealed class Game
    {
        /// <summary>Frames pumped after the end of input, so started work can finish.</summary>
        private const int FramesAfterInput = 30;

        private readonly ConcurrentQueue<string> input = new ConcurrentQueue<string>();
        private readonly ManualLogSource log;

        public Game(string root)
        {
            Paths.SetGameRoot(root);
            UnityEngine.Application.dataPath = Paths.GameDataPath;
            if (!BepInEx.Logging.Logger.Listeners.OfType<ConsoleLogListener>().Any())
            {
                BepInEx.Logging.Logger.Listeners.Add(new ConsoleLogListener());
            }
            log = BepInEx.Logging.Logger.CreateLogSource("Host");
        }

        /// <summary>Where the host finds the built loader assemblies it installs.</summary>
        public static string LoaderBuildDirectory => Path.Combine(AppContext.BaseDirectory, "loader");

        /// <summary>Lays out the folder, installs the loader, runs the patchers and the chainloader.</summary>
        public void Boot()
        {
            LayOut();
            Install("CradleLoader.Preloader", Path.Combine(Paths.PatcherPluginPath, "CradleLoader"));
            Install("CradleLoader", Path.Combine(Paths.PluginPath, "CradleLoader"));
            RunPatchers();
            new UnityChainloader().Execute();
            // As the player does after loading the game's scripts: the first scene of the build (the game's title).
            RuntimeHelpers.RunModuleConstructor(typeof(nel.SceneGame).Module.ModuleHandle);
            SceneManager.LoadScene(0);
        }

        /// <summary>Creates the game folder's layout where it is missing.</summary>
        private static void LayOut()
        {
            foreach (var dir in new[] { Paths.PatcherPluginPath, Paths.PluginPath, Paths.ConfigPath, Paths.BepInExAssemblyDirectory, Paths.ManagedPath, Path.Combine(Paths.GameRootPath, "Mods") })
            {
                Directory.CreateDirectory(dir);
            }
            // The game's own core library, as mods reference it: System.Runtime and the assembly it forwards System.Object to.
            var core = typeof(object).Assembly.Location;
            foreach (var file in new[] { Path.Combine(Path.GetDirectoryName(core), "System.Runtime.dll"), core })
            {
                var target = Path.Combine(Paths.ManagedPath, Path.GetFileName(file));
                if (!File.Exists(target)) File.Copy(file, target);
            }
            // Unity keeps the player version among the binary settings of globalgamemanagers.
            var settings = Path.Combine(Paths.GameDataPath, "globalgamemanagers");
            var bytes = new byte[] { 0, 0, 0, 0x16, 0, 0, 0, 0 }.Concat(System.Text.Encoding.ASCII.GetBytes(UnityEngine.Application.version + "\0")).ToArray();
            if (!File.Exists(settings) || !File.ReadAllBytes(settings).SequenceEqual(bytes)) File.WriteAllBytes(settings, bytes);
        }

        // Copies a built loader assembly (with its symbols) into the game folder, as a user would.
        private void Install(string assemblyName, string targetDir)
        {
            var source = Path.Combine(LoaderBuildDirectory, assemblyName + ".dll");
            if (!File.Exists(source))
            {
                log.LogWarning($"{assemblyName}.dll is not built; it is not installed.");
                return;
            }
            Directory.CreateDirectory(targetDir);
            foreach (var file in new[] { ".dll", ".pdb" }.Select(e => Path.Combine(LoaderBuildDirectory, assemblyName + e)).Where(File.Exists))
            {
                File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);
            }
        }

        // Loads each patcher DLL under BepInEx/patchers and runs Initialize on its patchers.
        private void RunPatchers()
        {
            foreach (var file in Directory.GetFiles(Paths.PatcherPluginPath, "*.dll", SearchOption.AllDirectories))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(file).GetTypes(); }
                catch (Exception ex) { log.LogError($"Could not load patcher {file}: {ex.Message}"); continue; }
                foreach (var type in types.Where(t => typeof(BasePatcher).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    try
                    {
                        var patcher = (BasePatcher)Activator.CreateInstance(type);
                        patcher.Initialize();
                        patcher.Finalizer();
                    }
                    catch (Exception ex) { log.LogError($"Patcher {type.FullName} failed: {ex}"); }
                }
            }
        }

        /// <summary>Runs one frame, then shows what the developer console printed during it.</summary>
        public void Frame()
        {
            EngineLoop.Frame();
            ShowConsole();
        }

        private long consoleShown;

        // Prints the console's new lines (CradleLoader.DevConsole.ConsoleLog, read as its panel reads it).
        private void ShowConsole()
        {
            var consoleLogType = Loader?.GetType("CradleLoader.DevConsole.ConsoleLog");
            var read = consoleLogType?.GetMethod("ReadFrom", BindingFlags.NonPublic | BindingFlags.Static);
            if (read == null) return;
            var args = new object[] { consoleShown, 0L, 0 };
            foreach (var line in (Array)read.Invoke(null, args))
            {
                Console.WriteLine("| " + line.GetType().GetProperty("Text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(line));
                consoleShown++;
            }
            consoleShown = Math.Max(consoleShown, (long)args[1]);
        }

        /// <summary>The loaded loader plugin assembly, if any.</summary>
        private static Assembly Loader => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "CradleLoader");

        /// <summary>Pumps frames, handing each input line to the developer console, until input ends.</summary>
        public void Run(TextReader reader)
        {
            var ended = false;
            var thread = new Thread(() =>
            {
                string line;
                while ((line = reader.ReadLine()) != null) input.Enqueue(line);
                ended = true;
            }) { IsBackground = true };
            thread.Start();
            var after = 0;
            while (!UnityEngine.Application.isQuitting && after < FramesAfterInput)
            {
                Frame();
                if (input.TryDequeue(out var line)) Execute(line);
                else if (ended) after++;
                Thread.Sleep(16);
            }
        }

        /// <summary>Hands a line to the developer console (CLAPI.DevConsole.Execute) of the loaded loader.</summary>
        public void Execute(string line)
        {
            var api = Loader?.GetType("CradleLoader.CLAPI");
            var console = api?.GetProperty("DevConsole", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            var execute = console?.GetType().GetMethod("Execute", new[] { typeof(string) });
            if (execute == null)
            {
                log.LogWarning("No developer console is loaded; the line is ignored: " + line);
                return;
            }
            execute.Invoke(console, new object[] { line });
        }
    }
}
