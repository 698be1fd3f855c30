/*
 * One stand-in game run inside the test process, shared by every test of the "live game"
 * collection: a game folder with the sample mod in Mods/, booted through the host's start
 * (patchers, chainloader, plugin Awake and Start), then driven frame by frame and through the
 * developer console, into a world (EnterWorld, a new game from the title) and back (ToTitle). Tests
 * of this collection run one after another on the same game.
 */
using System;
using System.Linq;
using System.Text;
using CradleLoader.API;
using CradleLoader.DevConsole;
using nel.title;
using Xunit;

namespace CradleLoader.Tests
{
    [CollectionDefinition("live game")]
    public sealed class LiveGameCollection : ICollectionFixture<LiveGame> { }

    public sealed class LiveGame : IDisposable
    {
        private readonly GameFolder folder = new GameFolder();

        public LiveGame()
        {
            folder.PackSampleMod();
            Host = new Host.Game(folder.Root);
            Host.Boot();
            Frames(3);
        }

        public Host.Game Host { get; }
        public string Root => folder.Root;

        /// <summary>Pumps n frames.</summary>
        public void Frames(int n)
        {
            for (var i = 0; i < n; i++) Host.Frame();
        }

        /// <summary>Hands a line to the developer console, pumps a frame, and returns what the console printed.</summary>
        public string Console(string line)
        {
            var from = ConsoleLog.NextIndex;
            Host.Execute(line);
            Frames(1);
            return string.Join("\n", ConsoleLog.ReadFrom(from, out _, out _).Select(l => l.Text));
        }

        /// <summary>The title scene now running, or null in a world.</summary>
        public static SceneTitleTemp Title => UnityEngine.EngineLoop.Behaviours<SceneTitleTemp>().FirstOrDefault();

        /// <summary>
        /// Starts a new game from the title's top menu (its "new game" button) and pumps frames until
        /// the plugin sees the world: WorldStarted has fired, GameBinding.NelM2D is set and the
        /// player stands on the current map. Does nothing in a world.
        /// </summary>
        public void EnterWorld()
        {
            if (GameSessionRuntime.IsWorldActive && GameBinding.NelM2D != null) return;
            ToTitle();
            var menu = Title.RTopCateg;
            var index = Enumerable.Range(0, menu.Length).First(i => menu.Get(i).title == "&&btn_new_game");
            menu.setValue(index);
            Until(() => GameSessionRuntime.IsWorldActive && GameBinding.NelM2D != null && GameBinding.Player?.Mp == GameBinding.CurrentMap, "a world");
        }

        /// <summary>Quits a world (also one still starting) to the title and pumps frames until the title shows its top menu; at the title, only waits for that.</summary>
        public void ToTitle()
        {
            Until(() =>
            {
                GameBinding.NelM2D?.quitGame("SceneTitle");
                return Title is { state: SceneTitleTemp.STATE.TOP } && !GameSessionRuntime.IsWorldActive;
            }, "the title's top menu");
        }

        /// <summary>Pumps frames until the condition holds (at most 600).</summary>
        public void Until(Func<bool> condition, string what)
        {
            for (var i = 0; !condition(); i++)
            {
                if (i == 600) throw new TimeoutException("Waited 600 frames for " + what + ".");
                Host.Frame();
            }
        }

        public void Dispose() => folder.Dispose();
    }
}
