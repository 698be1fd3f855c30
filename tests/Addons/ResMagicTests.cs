/*
 * Res and Magic as the booted plugin serves them: the sample package's textures through CLAPI.Res
 * (a path leaving the mount refused, a missing file reported), its .pxls character read over frames
 * (and a missing, an outside and a broken one faulting), a Pxls character's frames written
 * into the game's frame table and put back, magic names the AI casts by, scripted waits the
 * per-frame Magic step settles, and the sample's custom magic cast from an AI tree and the game.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using CradleLoader.Magic;
using CradleLoader.Magic.Game;
using CradleLoader.AI;
using CradleLoader.API;
using CradleLoader.Errors;
using CradleLoader.Magic.Runtime;
using CradleLoader.Tests.Ai;
using CradleLoader.Tests.Map;
using nel;
using CradleLoader.Res.Pxls;
using CradleLoader.Settings;
using PixelLiner;
using Xunit;

namespace CradleLoader.Tests.Addons
{
    /// <summary>
    /// The xUnit collection shares one LiveGame fixture with the other classes that name it, and
    /// runs those classes one after another. These tests therefore change the same game state in
    /// turn: the global frame table, static settings and the error log.
    /// </summary>
    [Collection("live game")]
    public class ResMagicTests
    {
        private readonly LiveGame game;

        public ResMagicTests(LiveGame game) => this.game = game;

        /// <summary>
        /// Mounts the sample package's resource directory and reads through it. Textures come back
        /// as disposable leases named "mod id:relative path". A path that climbs out of the mount
        /// is refused. A missing file is reported under the same id form.
        /// </summary>
        [Fact]
        public void ModResourcesServeTexturesByPathInsideTheirMountOnly()
        {
            var package = CLAPI.Modules.Packages.Single(p => p.Id == "sample");
            var resources = CLAPI.Res.For("sample").Mount(package.ResDirectory, 0);

            // The texture is only read while the lease is open, so both checks sit inside the
            // using block.
            using (var lease = resources.Texture("icons/berry.png"))
            {
                Assert.Equal(16, lease.Value.width);
                Assert.Equal("sample:icons/berry.png", lease.Value.name);
            }
            // "../About/About.xml" resolves outside the mounted directory, so Texture throws
            // UnauthorizedAccessException instead of returning a lease.
            Assert.Throws<UnauthorizedAccessException>(() => resources.Texture("../About/About.xml"));
            var missing = Assert.Throws<FileNotFoundException>(() => resources.Texture("icons/none.png"));
            Assert.Contains("sample:icons/none.png", missing.Message);
        }

        /// <summary>
        /// Starts one good and three bad .pxls loads together, then lets the frames pump them. The
        /// good handle must turn ready. Each bad handle must end with an Error whose type names its
        /// cause.
        /// </summary>
        [Fact]
        public void ModPxlsLoadsOverFramesWithinTheBudgetOrFaultsWithItsCause()
        {
            var package = CLAPI.Modules.Packages.Single(p => p.Id == "sample");
            var resources = CLAPI.Res.For("sample").Mount(package.ResDirectory, 0);
            // The budget is a static setting the whole collection sees, so it is saved here and
            // put back in finally.
            float budget = CLSettings.ResFrameBudgetMilliseconds;
            // Under no budget the pump takes one step a frame: the file, then one record a frame.
            CLSettings.ResFrameBudgetMilliseconds = 0f;
            try
            {
                var golem = resources.Pxls("chars/golem.pxls", FrameNamePolicy.Prefixed, "t_");
                // The three requests are a missing file, a path outside the mount and a malformed
                // file. FrameNamePolicy.None gives them no name prefix.
                var faults = new[] { "chars/none.pxls", "../About/About.xml", "chars/broken.pxls" }.Select(p => resources.Pxls(p, FrameNamePolicy.None)).ToArray();
                // Under the one-step-a-frame pump, three frames are too few to finish the golem.
                // The handle must still be loading, which shows the work is spread over frames.
                game.Frames(3);
                Assert.False(golem.IsReady);
                // Waits until the golem is ready and every faulting handle has recorded an error.
                // The string labels what is awaited.
                game.Until(() => golem.IsReady && faults.All(f => f.Error != null), "the pxls loads");
                PxlPose wave = golem.GetPose("wave");
                Assert.Equal(2, wave.getSequence(0).getFrame(0).ALay.Length);
                Assert.Equal(32, golem.Image.width);
                // Prefixed with "t_": the stand pose's second frame is entered as "t_stand.1", and
                // a named frame such as wave0 becomes "t_wave0". Assert.Same checks that the table
                // holds the handle's own frame object.
                Assert.Same(golem.GetPose("stand").getSequence(0).getFrame(1), XX.MTRX.getPF("t_stand.1"));
                Assert.Same(wave.getSequence(0).getFrame(0), XX.MTRX.getPF("t_wave0"));
                golem.Dispose();
                // Disposing the handle takes the frames it wrote back out of the global table.
                Assert.Null(XX.MTRX.getPF("t_wave0"));

                Assert.Contains("sample:chars/none.pxls", Assert.IsType<FileNotFoundException>(faults[0].Error).Message);
                Assert.IsType<UnauthorizedAccessException>(faults[1].Error);
                Assert.Contains("line 3: a frame outside a sequence", Assert.IsType<InvalidDataException>(faults[2].Error).Message);
            }
            finally
            {
                CLSettings.ResFrameBudgetMilliseconds = budget;
            }
        }

        /// <summary>
        /// Drives PxlsCharacterHandle directly with characters built in memory. It checks that
        /// later writers win, that releases restore what each handle replaced, and that Ready and
        /// Faulted fire for late subscribers.
        /// </summary>
        [Fact]
        public void PxlsCharacterWritesItsFramesIntoTheFrameTableAndPutsThemBack()
        {
            // Seeds "s_walk0" with a frame of the game's own, so the test can see it come back
            // after both handles release.
            var original = new PxlFrame(null, null) { name = "game" };
            XX.MTRX.assignPxlImages("s_walk0", original);
            // Both characters hold one "walk" pose whose frames are "walk0" and a nameless frame.
            // That gives both handles the same names to compete for.
            var first = Character("walk0", null);
            var second = Character("walk0", null);
            var a = new PxlsCharacterHandle(new ResourceId("sample", "chars/a.pxls"));
            var b = new PxlsCharacterHandle(new ResourceId("sample", "chars/b.pxls"));

            // Complete finishes the handle at once, as if its load had ended. Prefix "s_" turns
            // "walk0" into "s_walk0", and the nameless frame becomes "s_walk.1".
            a.Complete(first.Character, null, FrameNamePolicy.Prefixed, "s_");
            var heard = 0;
            // The handle is already complete, so subscribing to Ready calls the handler
            // immediately and heard becomes 1 without any frame passing.
            a.Ready += _ => heard++;
            Assert.Equal(1, heard);
            Assert.Same(first.Frames[0], XX.MTRX.getPF("s_walk0"));
            Assert.Same(first.Frames[1], XX.MTRX.getPF("s_walk.1"));
            Assert.Same(first.Character.getPose(0), a.GetPose("walk"));

            // b writes over a; releasing a first must not wipe b's frame, and b's release then
            // restores the game's own.
            b.Complete(second.Character, null, FrameNamePolicy.Prefixed, "s_");
            a.Dispose();
            Assert.Same(second.Frames[0], XX.MTRX.getPF("s_walk0"));
            b.Dispose();
            Assert.Same(original, XX.MTRX.getPF("s_walk0"));
            // "s_walk.1" had no entry before the handles wrote it, so releasing leaves it empty
            // instead of restoring anything.
            Assert.Null(XX.MTRX.getPF("s_walk.1"));
            // A handle released while still loading writes nothing when its load ends.
            var late = new PxlsCharacterHandle(new ResourceId("sample", "chars/d.pxls"));
            late.Dispose();
            late.Complete(first.Character, null, FrameNamePolicy.Prefixed, "s_");
            Assert.Same(original, XX.MTRX.getPF("s_walk0"));

            // Fail stores the exception as the handle's Error. A Faulted handler added afterwards
            // still runs at once and sees it.
            var failed = new PxlsCharacterHandle(new ResourceId("sample", "chars/c.pxls"));
            failed.Fail(new InvalidDataException("bad"));
            Exception error = null;
            failed.Faulted += h => error = h.Error;
            Assert.IsType<InvalidDataException>(error);
            // Clears the seeded entry so the shared frame table does not keep this test's frame
            // for the classes that run later.
            XX.MTRX.assignPxlImages("s_walk0", null);
        }

        /// <summary>
        /// Builds a character with one pose titled "walk", holding one sequence of two frames named
        /// firstName and secondName. The frames go into the sequence, the sequence into pose slot
        /// 0, and the pose into the character. The frame array is returned so callers can compare
        /// identities with the table.
        /// </summary>
        private static (PxlCharacter Character, PxlFrame[] Frames) Character(string firstName, string secondName)
        {
            var character = new PxlCharacter("sample");
            var pose = new PxlPose(character) { title = "walk" };
            var sequence = new PxlSequence(pose, 0, null);
            var frames = new[] { new PxlFrame(sequence, null) { name = firstName }, new PxlFrame(sequence, null) { name = secondName } };
            sequence.replaceFrameArray(frames);
            pose.ASq[0] = sequence;
            character.createFromOther(new[] { pose }, null);
            return (character, frames);
        }

        /// <summary>
        /// Checks name-to-number lookup and the three ways a queued waiter settles on the per-frame
        /// Magic step: by frame count, by a predicate that throws, and by a token cancelled before
        /// the first step.
        /// </summary>
        [Fact]
        public void MagicNamesResolveToTheGameNumbersAndWaitsSettleFrameByFrame()
        {
            Assert.True(MagicRegistry.IsReady);
            Assert.Equal((int)nel.MGKIND.BOMB_MAGIC, MagicAPI.GetNumericId("bomb_magic"));
            Assert.Equal(0, MagicAPI.GetNumericId("no_such_magic"));
            // Lookup goes by name only: a digit string gets 0, the same as an unknown name.
            Assert.Equal(0, MagicAPI.GetNumericId("2"));

            var clock = MagicModule.Clock.ElapsedFrames;
            // Target is the current clock plus 3. One frame later the clock is short of it; after
            // three frames in all it reaches the target and the task completes.
            var frames = new MagicWaiter(MagicWaitKind.Frames, clock + 3, null, CancellationToken.None);
            var predicate = new MagicWaiter(MagicWaitKind.Predicate, 0, () => throw new InvalidOperationException("predicate"), CancellationToken.None);
            using var cancel = new CancellationTokenSource();
            var cancelled = new MagicWaiter(MagicWaitKind.NextTick, 0, null, cancel.Token);
            cancel.Cancel();
            foreach (var waiter in new[] { frames, predicate, cancelled }) MagicModule.Enqueue(waiter);

            game.Frames(1);
            Assert.False(frames.Task.IsCompleted);
            // The predicate's exception faults that waiter's task on the first step instead of
            // escaping the step.
            Assert.True(predicate.Task.IsFaulted);
            Assert.True(cancelled.Task.IsCanceled);
            game.Frames(2);
            Assert.True(frames.Task.IsCompletedSuccessfully);
        }

        /// <summary>
        /// The sample's spark gets a game magic kind that is written to the state directory's
        /// nel.MGKIND.txt as "id=number". The dev console's Magic tab lists it. An enemy running
        /// the sample.spark tree casts it, and the hit lands only after the spell's wait.
        /// </summary>
        [Fact]
        public void ModMagicGetsAKeptNumberShowsInTheTabAndAnAiTreesCastHitsAfterItsWait()
        {
            var spark = MagicRegistry.All.Single(r => r.Definition.Id == "sample.spark");
            Assert.Equal((int)spark.Kind, MagicAPI.GetNumericId("sample.spark"));
            Assert.Contains($"sample.spark={(int)spark.Kind}", File.ReadAllLines(Path.Combine(CLAPI.Paths.StateDir, "enums", "nel.MGKIND.txt")));
            Tests.DevConsole.ConsoleWindowTests.SetConsoleEnabled(true);
            try
            {
                Tests.DevConsole.ConsoleWindowTests.PressHotkey(game);
                UnityEngine.GUI.Click("Magic");
                game.Frames(2);
                // The tab counts all registered custom magic. The booted sample package accounts
                // for two, and spark and fizzle are the two this file uses.
                Assert.Contains("Custom magic: 2 registered", UnityEngine.GUI.DrawnLabels);
                Assert.Contains(((int)spark.Kind).ToString(), UnityEngine.GUI.DrawnLabels);
            }
            finally { Tests.DevConsole.ConsoleWindowTests.SetConsoleEnabled(false); }

            game.EnterWorld();
            // Both enemies start with 30 hp, at 40 and 43 along x from the player, so the target
            // stands 3 past the caster.
            NelEnemy caster = AiWorldTests.Enemy(40f), target = AiWorldTests.Enemy(43f);
            try
            {
                Assert.True(AIActorRegistry.Attach(caster).AttachBehavior("sample.spark", null));
                // Waits until the magic controller's active list holds a magic with spark's kind
                // and this caster. That shows the AI tree cast it, not the test.
                game.Until(() => GameBinding.NelM2D.MGC.AMg.Any(m => m.Caster == (M2MagicCaster)caster && m.kind == spark.Kind), "the spark's cast");
                game.Frames(2);
                // Two frames after the cast the target is still at 30, because the hit waits out
                // the spell's own delay.
                Assert.Equal(30, target.hp);
                game.Until(() => target.hp < 30, "the spark's hit");
                // The spark takes 5 hp: 30 becomes 25.
                Assert.Equal(25, target.hp);
            }
            finally { AiWorldTests.Remove(caster, target); }
        }

        /// <summary>
        /// Content errors and a thrown spell are logged under the sample mod. A spark cast and
        /// killed at once never hits.
        /// </summary>
        [Fact]
        public void AThrowingSpellAndABadIdAreReportedToTheirModAndAnEndedCastStopsItsScript()
        {
            // A bad id in the sample's content is reported against the "Sample" mod when content
            // loads, quoting the id.
            Assert.Contains(MapJobsTests.ContentErrors("Sample"), m => m.Contains("'9 lives'"));
            game.EnterWorld();
            var magic = GameBinding.NelM2D.MGC;
            // Casts fizzle through the game's own setMagic, bypassing the AI, with the number
            // looked up by name.
            var fizzle = magic.setMagic(GameBinding.Player, (MGKIND)MagicAPI.GetNumericId("sample.fizzle"), MGHIT.EN);
            game.Frames(2);
            // The failure is logged with owner "Sample" and type MagicResourceException, naming
            // both the relative path and the full resource id. The failing magic is then killed.
            Assert.Contains(ErrorLog.Entries, e => e.Owner == "Sample" && e.Type == nameof(MagicResourceException) && e.Message.Contains("'magic/fizzle.png'") && e.Message.Contains("sample:magic/fizzle.png"));
            Assert.True(fizzle.killed);

            NelEnemy caster = AiWorldTests.Enemy(40f), target = AiWorldTests.Enemy(43f);
            try
            {
                // The spark is killed the moment it is made. Five frames later the target still
                // has 30 hp, so the ended cast stopped its script before any hit.
                magic.setMagic(caster, (MGKIND)MagicAPI.GetNumericId("sample.spark"), MGHIT.EN).killed = true;
                game.Frames(5);
                Assert.Equal(30, target.hp);
            }
            finally { AiWorldTests.Remove(caster, target); }
        }
    }
}
