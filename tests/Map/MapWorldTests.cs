/*
 * The map jobs in a world of the live game: the sample mod's .cmap maps are installed and open
 * with their label points, and one that does not validate is reported; its edge exit leads to the linked map's opposite exit and its door
 * carries goto/jump_at lines; its picture of a mod image is shown under an id kept in
 * map-images.txt; its map events and MapScripts.On handlers run on entering, standing and
 * checking, and a binding to a missing point is warned about; its map element is made for its
 * point with its parameters and hooks, and plays and draws a pose of the mod's .pxls; a map replacement is what the game reads, the highest
 * priority winning, until disposed.
 */
using System;
using System.IO;
using System.Linq;
using CradleLoader.API;
using CradleLoader.Map;
using CradleLoader.Map.Authoring;
using CradleLoader.Map.Internal;
using CradleLoader.Map.Scripts;
using m2d;
using XX;
using Xunit;

namespace CradleLoader.Tests.Map
{
    /// <summary>
    /// Drives the live game with the sample mod loaded and checks, through the game's own world
    /// objects, that the mod's .cmap maps, links, images, scripts, map elements and replacements
    /// behave as the game sees them. Every test reaches a map through Go and ends with Home, so the
    /// next test starts from the town's start point. Counters that the sample mod keeps in fields
    /// are read by reflection before and after an action, so tests compare differences rather than
    /// absolute values. The shared LiveGame fixture and its xUnit collection make these tests run
    /// one at a time against a single game instance.
    /// </summary>
    [Collection("live game")]
    public class MapWorldTests
    {
        private readonly LiveGame game;

        public MapWorldTests(LiveGame game) => this.game = game;

        private static M2DBase World => M2DBase.Instance;

        /// <summary>Changes to the map with the player at the label point, as a warp does.</summary>
        private Map2d Go(string key, string lp)
        {
            // EnterWorld is called on every Go, so a test can start from any screen, including the
            // title left by ToTitle.
            game.EnterWorld();
            Map2d map = World.getMapObject().Get(key);
            World.changeMap(map);
            // Velocity is zeroed so that motion carried over from the previous map cannot move the
            // player off the label point during the frame that follows.
            map.Pr.vx = map.Pr.vy = 0;
            map.Pr.setToLabelPt(lp);
            game.Frames(1);
            return map;
        }

        private void Home() => Go("town", "start");

        /// <summary>
        /// Reads an int from a field of a sample mod type; a missing field or a non-int value
        /// throws, which fails the test.
        /// </summary>
        private static int Static(string type, string field) => (int)MapJobsTests.Sample(type).GetField(field).GetValue(null);

        [Fact]
        public void CmapMapsAreInstalledIntoTheWorldAndOpenWithTheirLabelPoints()
        {
            Map2d field = Go("sample_field", "start");
            Assert.True(MapRuntime.IsInstalled("sample_field"));
            // The installed map carries a body whose first four bytes form the header that the
            // game's map format expects.
            Assert.Equal("TMAP", System.Text.Encoding.ASCII.GetString(field.Abody, 0, 4));
            Assert.Equal("base", field.ALay.Single().name);
            Assert.All(new[] { "start", "spot", "Lantern_a", "ExitR_east", "ExitD_cellar" }, key => Assert.NotNull(field.getPoint(key)));
            // sample_flat is registered, but it fails validation, so it is reported and left out
            // of the world rather than installed.
            Assert.False(MapRuntime.IsInstalled("sample_flat"));
            Assert.Contains(MapJobsTests.ContentErrors("Sample"), m => m.Contains("Map 'sample_flat' is not installed") && m.Contains("at least 1x1"));
            Home();
        }

        [Fact]
        public void EdgeExitLandsOnTheLinkedMapsOppositeExitAndDoorsGetTheirLines()
        {
            Map2d field = Go("sample_field", "ExitD_cellar");
            // The door exit receives goto and jump_at meta lines that name the linked map and its
            // arrival point.
            Assert.Equal(new[] { "sample_meadow" }, field.getPoint("ExitD_cellar").Meta["goto"]);
            Assert.Equal(new[] { "arrive" }, field.getPoint("ExitD_cellar").Meta["jump_at"]);

            // With the player on the right edge exit and moving slightly right, one frame is
            // enough to cross the edge and trigger the map change.
            field.Pr.setToLabelPt("ExitR_east");
            field.Pr.vx = 0.2f;
            game.Frames(1);
            Map2d meadow = World.curMap;
            Assert.Equal("sample_meadow", meadow.key);
            // ExitR on the field leads to ExitL on the meadow, and the player lands on that exit's
            // focus x.
            Assert.Equal(meadow.getPoint("ExitL_east").mapfocx, meadow.Pr.x);
            Home();
        }

        [Fact]
        public void PictureOfAModImageIsShownUnderAnIdKeptInTheImageTable()
        {
            Map2d field = Go("sample_field", "start");
            string picture = field.Achip_image.Single(i => i.StartsWith("cl_img_"));
            // Takes the id between the seven-character "cl_img_" prefix and the first slash; for
            // "cl_img_ab/image.png#ab" that gives "ab".
            string id = picture.Substring(7, picture.IndexOf('/') - 7);
            Assert.Equal("cl_img_" + id + "/image.png#" + id, picture);
            // The table line pairs the mod and image path with its id, and the atlas holds a chip
            // directory under that id.
            Assert.Contains("SampleMod:Maps/Sign.png=" + id, File.ReadAllLines(Path.Combine(CLAPI.Paths.StateDir, "map-images.txt")));
            Assert.Contains(World.IMGS.Atlas.APxcEntry, e => e.dir.StartsWith("cl_img_" + id));
            // A world that asks for the id before its map is built reads the file by the path the document wrote, capitals kept.
            MapCustomImages.OnWorldDestructing(World);
            World.IMGS.Atlas.prepareChipImageDirectory("cl_img_" + id + "/");
            // Two entries: the one made when the map was built and the one just prepared from the
            // table path.
            Assert.Equal(2, World.IMGS.Atlas.APxcEntry.Count(e => e.dir.StartsWith("cl_img_" + id)));
            Home();
        }

        [Fact]
        public void MapEventsRunOnEnterStandAndCheckAndAMissingPointIsWarned()
        {
            int stood = 0;
            // The using disposes this handler when the method returns, so it cannot fire in later
            // tests on the same game.
            using var on = MapScripts.On("sample_field", MapEventTrigger.Stand, "spot", _ => stood++);
            int entered = Static("SampleMapEvents", "Entered"), checkedCount = Static("SampleMapEvents", "Checked");

            Map2d field = Go("sample_field", "start");
            Assert.Equal(entered + 1, Static("SampleMapEvents", "Entered"));
            // The sample binds an event to a "ghost" point that the map lacks; the binding keeps
            // the error, and no event is added to the map's container under that binding's id.
            Assert.Contains("not found", MapScripts.Bindings.Single(b => b.LpKey == "ghost").LastError);
            Assert.Null(field.getEventContainer().Get("CL_MAP_EVENT_" + MapScripts.Bindings.Single(b => b.LpKey == "ghost").Id));

            field.Pr.setToLabelPt("spot");
            // Two frames give the Stand trigger time to fire after the move.
            game.Frames(2);
            Assert.Equal(1, stood);
            // Setting check_pd presses check for these frames; the Check handler then runs once,
            // and stood stays at 1 because standing still on the point does not fire Stand again.
            IN.check_pd = true;
            game.Frames(2);
            Assert.Equal(checkedCount + 1, Static("SampleMapEvents", "Checked"));
            Assert.Equal(1, stood);
            Home();
        }

        [Fact]
        public void MapElementIsMadeForItsPointWithItsParametersAndRunsItsHooks()
        {
            Map2d field = Go("sample_field", "start");
            Type lantern = MapJobsTests.Sample("Lantern");
            // Last holds the Lantern that was made most recently, here the one for the field's
            // Lantern_a point.
            object element = lantern.GetField("Last").GetValue(null);
            int Count(string hook) => (int)lantern.GetField(hook).GetValue(element);
            Assert.Same(field, ((CradleLoader.Map.Elements.MapElement)element).Map);
            // Color and Level come from the parameters on the element's point.
            Assert.Equal("red", lantern.GetProperty("Color").GetValue(element));
            Assert.Equal(3, lantern.GetProperty("Level").GetValue(element));
            int entered = Count("Entered"), left = Count("Left"), playerEntered = Count("PlayerEntered");

            field.Pr.setToLabelPt("Lantern_a");
            game.Frames(2);
            Assert.Equal(playerEntered + 1, Count("PlayerEntered"));
            // Leaving the map fires Left, and coming back fires Entered; both counts are read from
            // the element that was captured above.
            Home();
            Assert.Equal(left + 1, Count("Left"));
            Go("sample_field", "start");
            Assert.Equal(entered + 1, Count("Entered"));
            Home();
        }

        [Fact]
        public void MapElementPlaysAndDrawsAPoseOfItsModsPxls()
        {
            Map2d field = Go("sample_field", "start");
            var element = (CradleLoader.Map.Elements.MapElement)MapJobsTests.Sample("Lantern").GetField("Last").GetValue(null);
            // Waits, with a failure message, until the lantern's pose has played to its end.
            game.Until(() => element.IsPoseFinished, "the lantern's wave pose played");
            var effect = new EffectItem();
            ((M2LabelPointEffect)field.getPoint("Lantern_a")).fnDrawOnEffect(effect, new M2DrawBinder());
            MeshDrawer mesh = effect.AMesh.Single();
            Assert.Equal(32, mesh.Mtr.mainTexture.width);
            Assert.Equal(8, mesh.getVertexMax());
            Home();
        }

        [Fact]
        public void ReplacementIsWhatTheGameReadsHighestPriorityWinsAndDisposingRestoresTheGamesOwn()
        {
            // Builds a minimal 4x4 "cave" map with a single label point and, optionally, a script;
            // the script is XML-escaped, so &lt; and &gt; parse back to < and >.
            CmapDocument Doc(string lp, string script) => CmapDocument.Parse(
                "<cmap version='1' key='cave' width='4' height='4'><layer name='base'><lp key='" + lp + "' width='28' height='28'/></layer>"
                + (script == null ? "" : "<script>" + script + "</script>") + "</cmap>");
            var low = MapReplacement.Add("cave", Doc("low_start", null), 1);
            // Both replacements target "cave"; priority 5 beats 1, so only high_start should
            // exist, and the game's own start point should not.
            var high = MapReplacement.Add("cave", Doc("high_start", "#&lt; replaced &gt;"), 5);
            try
            {
                // Returning to the title first means Go enters a fresh world that reads the map
                // again.
                game.ToTitle();
                Map2d cave = Go("cave", "high_start");
                Assert.NotNull(cave.getPoint("high_start"));
                Assert.Null(cave.getPoint("low_start"));
                Assert.Null(cave.getPoint("start"));
                Assert.StartsWith("#< replaced >", World.readMapEventContent("cave"));
            }
            finally
            {
                // Disposed in finally so that a failed assertion still leaves the game's own cave
                // for later tests.
                high.Dispose();
                low.Dispose();
            }
            game.ToTitle();
            Map2d own = Go("cave", "start");
            // Without replacements, the game's own cave has no .cmap body and no map event
            // content.
            Assert.Null(own.Abody);
            Assert.NotNull(own.getPoint("start"));
            Assert.Null(World.readMapEventContent("cave"));
            Home();
        }

        [Fact]
        public void DebugPageShowsTheRegistrationsReplacementsElementsAndEventsAndTheCEffectTabItsModule()
        {
            // A priority-2 replacement for forest gives the snapshot one replacement in the
            // winning state.
            var replacement = MapReplacement.Add("forest", CmapDocument.Parse(
                "<cmap version='1' key='forest' width='4' height='4'><layer name='base'><lp key='start' width='28' height='28'/></layer></cmap>"), 2);
            try
            {
                Go("sample_field", "start");
                var snapshot = CradleLoader.Map.Debugging.MapDebugPage.Capture();
                Assert.Equal("sample_field", snapshot.CurrentKey);
                Assert.Equal("playing", snapshot.Activity);
                // One registration is not installed, matching sample_flat, which failed
                // validation.
                Assert.Equal(new[] { true, false, true }, snapshot.Registrations.Select(r => r.Installed));
                Assert.Contains("sample_field/ExitR_east -> sample_meadow/ExitL_east", snapshot.Routes);
                Assert.Contains(snapshot.SkippedLinks, l => l.Contains("sample_nowhere"));
                Assert.Contains(snapshot.Replacements, r => r.Key == "forest" && r.State == "wins" && r.Priority == 2);
                Assert.Contains("Lantern (Sample)", snapshot.ElementKinds);
                Assert.Contains("Lantern_a: SampleMod.Lantern", snapshot.LiveElements);
                Assert.Contains(snapshot.ScriptBindings, b => b.Contains("sample_field Check spot (Sample)"));
                // Runs the tab through being shown, drawn and hidden; the test only requires that
                // none of these calls throws.
                var tab = new CradleLoader.Map.Debugging.MapDebugPage.Tab();
                tab.Shown();
                tab.Draw();
                tab.Hidden();
            }
            finally { replacement.Dispose(); }
            // A disposed replacement stays listed in the snapshot, now in the disposed state.
            Assert.Contains(CradleLoader.Map.Debugging.MapDebugPage.Capture().Replacements, r => r.Key == "forest" && r.State == "disposed");
            Assert.True(CradleLoader.Particles.ParticlesModule.Initialized);
            new CradleLoader.Particles.Debugging.CEffectDebugPage.Tab().Draw();
            Home();
        }
    }
}
