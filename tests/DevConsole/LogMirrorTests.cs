/*
 * The BepInEx log mirror of the console, in a start of its own: what was logged before the
 * console showed the log is replayed when it first does, and the level filters what follows.
 */
using System;
using System.Linq;
using Xunit;

namespace CradleLoader.Tests.DevConsole
{
    public class LogMirrorTests
    {
        [Fact]
        public void BufferedErrorsAreReplayedAndTheLevelFiltersWhatFollows()
        {
            using var folder = new GameFolder();
            folder.PackSampleMod();
            var output = folder.Start(string.Join("\n",
                "log",
                "log Warnings",
                "call CradleLoader.Plugin.Logger.LogWarning w1",
                "log Errors",
                "call CradleLoader.Plugin.Logger.LogWarning w2",
                "call CradleLoader.Plugin.Logger.LogError e2",
                "call CradleLoader.Plugin.Logger.LogInfo i2",
                "log Full",
                "call CradleLoader.Plugin.Logger.LogInfo i3",
                ""));
            var console = output.Split('\n').Where(l => l.StartsWith("| ")).Select(l => l.Substring(2).TrimEnd('\r')).Where(l => l != "(done)").ToList();
            var replayed = console.IndexOf("--- Warnings and errors logged before the console was enabled ---");
            var levelSet = console.IndexOf("Log messages: Warnings");
            Assert.Equal("Log messages: Off", console[0]);
            Assert.Equal(1, replayed);
            Assert.Contains("[CradleLoader] [CradleLoader.Events] [CLEventCommand] SampleMod.SampleEventCommands.TakenName cannot register 'TX_LOAD': it is a vanilla or built-in event command.",
                console.GetRange(replayed, levelSet - replayed));
            // What follows is filtered by the level (the game logs its own lines in between).
            Assert.Equal(new[]
            {
                "Log messages: Warnings",
                "[CradleLoader] w1",
                "Log messages: Errors",
                "[CradleLoader] e2",
                "Log messages: Full",
                "[CradleLoader] i3",
            }, console.Skip(levelSet).Where(l => l.StartsWith("Log messages:") || l.StartsWith("[CradleLoader] ") && l.Length == 17));
        }
    }
}
