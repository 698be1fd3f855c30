/*
 * The console's commands typed at the host's console: the built-in families (output and scripts,
 * mods and errors, C# paths), the usage path of a wrong argument, and a mod's own [CLCommand]
 * methods beside the CLAPI.DevConsole calls.
 */
using System;
using System.IO;
using BepInEx;
using Xunit;

namespace CradleLoader.Tests.DevConsole
{
    /// <summary>
    /// Joins the xUnit "live game" collection, so this class gets the one shared LiveGame instance
    /// and its tests run one after another on the same booted game. Anything a command changes,
    /// such as fields, the console log or files under the config path, is still there for later
    /// tests.
    /// </summary>
    [Collection("live game")]
    public class CommandTests
    {
        /// <summary>
        /// The fixture is handed in by xUnit. Each Console call on it runs one line, pumps one
        /// frame and returns only the console lines added from that point on.
        /// </summary>
        private readonly LiveGame game;

        public CommandTests(LiveGame game) => this.game = game;

        [Fact]
        public void HelpEchoClearAndRunWithWaitPrintTheirResults()
        {
            // Plain help prints one block per source, each headed "-- name --", with the loader's
            // block first. The sample mod's line shows a required <a> and an optional b with its
            // default of 1, then the description.
            var help = game.Console("help");
            Assert.StartsWith("-- CradleLoader --", help);
            Assert.Contains("-- Sample --\n  sample_add <a> [b=1]   Adds two numbers.", help);
            Assert.Equal("echo [text...]\n  Print the text.\n  (from CradleLoader)", game.Console("help echo"));
            // ';' splits the line into two commands that run in order. The quotes around b only
            // group text and are not printed, so the first echo gives "a b".
            Assert.Equal("a b\nc", game.Console("echo a \"b\"; echo c"));
            game.Console("clear");
            // After clear, reading the console log from index 0 returns no lines.
            Assert.Empty(CradleLoader.DevConsole.ConsoleLog.ReadFrom(0, out _, out _));

            // run is given only the file name and finds the file in the CradleLoader folder under
            // BepInEx's config path. Its "Running" line shows the full path.
            var script = Path.Combine(Paths.ConfigPath, "CradleLoader", "test-script.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(script));
            File.WriteAllLines(script, new[] { "# a comment", "echo first", "wait 5", "nosuchcommand", "wait 0.05s", "echo last" });
            var started = game.Console("run test-script.txt");
            // "(6 lines)" counts the comment line too. The call returns after "echo first", so the
            // script stops at "wait 5" and goes on in later frames.
            Assert.Equal($"Running {script} (6 lines)\n> echo first\nfirst", started);
            var rest = "";
            // Each round pumps one frame through an empty console line and sleeps 2 ms. At most
            // 200 rounds run, stopping once "Done:" shows up, which gives both waits time to run
            // out.
            for (var i = 0; i < 200 && !rest.Contains("Done:"); i++)
            {
                System.Threading.Thread.Sleep(2);
                rest += game.Console("") + "\n";
            }
            // The unknown command prints its error and the script carries on. The closing Done
            // line counts it as the one failed line.
            Assert.Contains("> nosuchcommand\nUnknown command 'nosuchcommand'. Type help for the list.", rest);
            // The empty polling lines leave "> " lines in the collected text. Removing them lets
            // the last echo and the Done line be matched as neighbours.
            Assert.Contains($"> echo last\nlast\nDone: {script} (1 failed)", rest.Replace("> \n", ""));
        }

        [Fact]
        public void ModsAndErrorsListThePackagesPluginsAndReportedErrors()
        {
            var mods = game.Console("mods");
            Assert.Contains("  sample 1.0.0  Sample  [Loaded]", mods);
            Assert.Contains("Plugins:\n  CradleLoader ", mods);

            CLAPI.Errors.Report(new InvalidOperationException("console test fault"), "testing the errors command");
            Assert.Contains("console test fault", game.Console("errors"));
        }

        [Fact]
        public void PathCommandsFindReadWriteAndCallMembers()
        {
            Assert.Contains("  XX.LabeledInputField  (Assembly-CSharp)", game.Console("find LabeledInput"));
            Assert.Contains("static field Single focus_exist_t", game.Console("members XX.LabeledInputField focus"));
            // The value is kept so the finally block can restore it for the tests that share this
            // game.
            var before = XX.IN.wh;
            try
            {
                // set converts the text to the field's float type and echoes the path with the new
                // value. The direct read of XX.IN.wh then shows the field itself changed.
                Assert.Equal("XX.IN.wh = 123.5", game.Console("set XX.IN.wh 123.5"));
                Assert.Equal("123.5", game.Console("get XX.IN.wh"));
                Assert.Equal(123.5f, XX.IN.wh);
                // The quoted argument holds a newline and call prints the method's return value.
                // "get _" reads the same value back, so the last call's result is stored under
                // "_".
                Assert.Equal("2", game.Console("call XX.TX.countLine \"a\nb\""));
                Assert.Equal("2", game.Console("get _"));
            }
            finally { XX.IN.wh = before; }
        }

        [Fact]
        public void WrongArgumentsGiveTheCommandsUsage()
        {
            // A token that cannot be converted names the parameter and the target type, and the
            // command's usage line follows.
            Assert.Equal("<a>: can't read 'x' as Int32.\nUsage: sample_add <a> [b=1]", game.Console("sample_add x"));
            Assert.Equal("Unknown command 'nope'.\nUsage: help [command]", game.Console("help nope"));
        }

        [Fact]
        public void ModCommandsRunAndACodeCommandWinsOverTheAttributeOne()
        {
            // With b left out, its default of 1 is used, so 2 gives 3.
            Assert.Equal("5", game.Console("sample_add 2 3"));
            Assert.Equal("3", game.Console("sample_add 2"));
            // With no arguments this name answers "from attribute", and with "a b" it answers
            // "from code a,b". help for the name shows the code registration's text and its mod.
            Assert.Equal("from attribute", game.Console("sample_dup"));
            Assert.Equal("printed\nwarned\nfailed\nexecuted", game.Console("sample_api"));
            Assert.Equal("from code a,b", game.Console("sample_dup a b"));
            Assert.EndsWith("Registered in code.\n  (from Sample)", game.Console("help sample_dup"));
        }
    }
}
