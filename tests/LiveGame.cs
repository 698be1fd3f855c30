/*
 * One stand-in game run inside the test process, shared by every test of the "live game"
 * collection: a game folder with the sample mod in Mods/, booted through the host's start
 * (patchers, chainloader, plugin Awake and Start), then driven frame by frame and through the
 * developer console. Tests of this collection run one after another on the same game.
 */
using System;
using System.Linq;
using System.Text;
using CradleLoader.DevConsole;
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

        public void Dispose() => folder.Dispose();
    }
}
