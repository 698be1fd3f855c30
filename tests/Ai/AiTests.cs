/*
 * The AI's jobs through the host's start: .cai behaviours loaded at start-up (built in, from the
 * config trees folder, embedded in the sample mod) and reloaded from the console.
 */
using System.IO;
using CradleLoader.AI;
using Xunit;

namespace CradleLoader.Tests.Ai
{
    /// <summary>
    /// Builds .cai behaviour texts as JSON strings and writes them into a game folder's AI trees
    /// directory, for the start-up and reload tests below.
    /// </summary>
    internal static class Cai
    {
        /// <summary>A behaviour whose main tree waits, with an optional SubTree before the wait.</summary>
        public static string Waiting(string id, double seconds = 1, string subTree = null) =>
            "{ \"format\": \"cl.ai.behavior\", \"version\": 1, \"id\": \"" + id + "\", \"mainTree\": \"main\", \"trees\": [ { \"id\": \"main\", \"root\": \"root\", \"nodes\": [ "
            + (subTree == null
                ? "{ \"id\": \"root\", \"type\": \"Wait\", \"ports\": { \"seconds\": " + seconds + " } }"
                : "{ \"id\": \"root\", \"type\": \"Sequence\", \"children\": [ \"sub\", \"wait\" ] }, { \"id\": \"sub\", \"type\": \"SubTree\", \"ports\": { \"behavior\": \"" + subTree + "\" } }, { \"id\": \"wait\", \"type\": \"Wait\", \"ports\": { \"seconds\": " + seconds + " } }")
            + " ] } ] }";

        /// <summary>A behaviour with a node of a type no catalog knows.</summary>
        public static string Invalid(string id) =>
            "{ \"format\": \"cl.ai.behavior\", \"version\": 1, \"id\": \"" + id + "\", \"mainTree\": \"main\", \"trees\": [ { \"id\": \"main\", \"root\": \"root\", \"nodes\": [ { \"id\": \"root\", \"type\": \"Teleport\" } ] } ] }";

        /// <summary>
        /// Writes the text to BepInEx/config/CradleLoader/AI/trees/relative under root and returns
        /// the full path, so a test can rewrite or delete the file later; "deep/broken.cai", for
        /// example, lands in trees/deep.
        /// </summary>
        public static string Write(string root, string relative, string text)
        {
            var path = Path.Combine(root, "BepInEx", "config", "CradleLoader", "AI", "trees", relative);
            // Creates any missing subfolder first; CreateDirectory does nothing if the folder
            // exists, so several files can go into the same subfolder.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }
    }

    /// <summary>
    /// Runs on a GameFolder of its own, outside the "live game" collection, so the whole output of
    /// one start can be searched.
    /// </summary>
    public class AiStartTests
    {
        [Fact]
        public void StartUpLoadsEverySourceAndReportsAnInvalidFileWithItsDiagnostics()
        {
            using var folder = new GameFolder();
            // The sample mod is packed so that its embedded behaviour sample.guard exists for
            // uses-mod.cai to reference.
            folder.PackSampleMod();
            Cai.Write(folder.Root, "patrol.cai", Cai.Waiting("test.patrol"));
            // This file sits in a subfolder, so the expected report also shows that start-up finds
            // files below the trees folder.
            Cai.Write(folder.Root, "deep/broken.cai", Cai.Invalid("test.broken"));
            // Each SubTree target must be loaded by the time references are checked: one from this
            // folder, one built in, one embedded in the sample mod, and one that exists nowhere.
            Cai.Write(folder.Root, "uses.cai", Cai.Waiting("test.uses", subTree: "test.patrol"));
            Cai.Write(folder.Root, "uses-builtin.cai", Cai.Waiting("test.uses-builtin", subTree: "cl.helper_combat"));
            Cai.Write(folder.Root, "uses-mod.cai", Cai.Waiting("test.uses-mod", subTree: "sample.guard"));
            Cai.Write(folder.Root, "uses-missing.cai", Cai.Waiting("test.uses-missing", subTree: "test.nowhere"));

            var output = folder.Start();

            Assert.Contains("broken.cai", output);
            Assert.Contains("Behavior 'test.broken' is invalid", output);
            // The Invalid helper puts the unknown type Teleport on node root of tree main, which
            // is why the diagnostic names that tree and node.
            Assert.Contains("CAI0205 error (tree main, node root): Unknown node type 'Teleport'.", output);
            // Only the target that exists nowhere is reported; the three checks that follow show
            // that targets from this folder, the built-ins and the mod all resolve.
            Assert.Contains("references behavior 'test.nowhere', which is not loaded", output);
            Assert.DoesNotContain("references behavior 'test.patrol'", output);
            Assert.DoesNotContain("references behavior 'cl.helper_combat'", output);
            Assert.DoesNotContain("references behavior 'sample.guard'", output);
            Assert.DoesNotContain("Built-in behavior ids do not match", output);
        }
    }

    /// <summary>
    /// Joins the "live game" collection, so it writes into the already started game's Root and
    /// drives its console.
    /// </summary>
    [Collection("live game")]
    public class AiReloadTests
    {
        private readonly LiveGame game;

        public AiReloadTests(LiveGame game) => this.game = game;

        [Fact]
        public void ReloadReadsTheTreesFolderAgainAndListsFailures()
        {
            // All three files go under reload/, so the finally block can remove them by deleting
            // that one folder; b's SubTree points at a, which is in the same folder.
            var a = Cai.Write(game.Root, "reload/a.cai", Cai.Waiting("test.a"));
            var b = Cai.Write(game.Root, "reload/b.cai", Cai.Waiting("test.b", subTree: "test.a"));
            var bad = Cai.Write(game.Root, "reload/bad.cai", Cai.Invalid("test.bad"));
            try
            {
                var all = game.Console("ai reload");
                // A bare "ai reload" reads the whole trees folder again: the two valid files count
                // as reloaded, and bad.cai is listed by its path relative to trees, followed by
                // its diagnostic.
                Assert.StartsWith("Reloaded 2 .cai files.\nFailed 1 (the previous version stays in use):\n  reload/bad.cai: Behavior 'test.bad' is invalid:", all);
                Assert.True(BehaviorRepository.Contains("test.a") && BehaviorRepository.Contains("test.b"));

                // A bare name matches a file by its name without the extension ("a" finds
                // reload/a.cai), and a count of one uses the singular "file".
                Assert.Equal("Reloaded 1 .cai file.", game.Console("ai reload a"));

                // A failed reload keeps the previous version; a file that now publishes another id drops its old one.
                File.WriteAllText(a, Cai.Invalid("test.a"));
                // A full relative path selects the file too; this rewrite is invalid, so the
                // reload fails.
                Assert.Contains("Failed 1", game.Console("ai reload reload/a.cai"));
                Assert.True(BehaviorRepository.Contains("test.a"));
                File.WriteAllText(a, Cai.Waiting("test.a2"));
                Assert.Equal("Reloaded 1 .cai file.", game.Console("ai reload a"));
                Assert.False(BehaviorRepository.Contains("test.a"));
                Assert.True(BehaviorRepository.Contains("test.a2"));

                // A second a.cai under reload/other makes the bare name "a" match two files, so
                // that reload is refused with a message about the clash.
                Cai.Write(game.Root, "reload/other/a.cai", Cai.Waiting("test.other"));
                Assert.Contains("'a' is in more than one folder", game.Console("ai reload a"));
                Assert.Contains("No .cai file named 'nothing'", game.Console("ai reload nothing"));
            }
            finally
            {
                // Path.GetDirectoryName(a) is the reload folder; deleting it recursively also
                // removes reload/other, whether or not the assertions passed.
                Directory.Delete(Path.GetDirectoryName(a), true);
            }
        }
    }
}
