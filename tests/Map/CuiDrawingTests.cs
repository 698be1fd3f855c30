/*
 * The CUI and drawing jobs on the live game: the sample mod's auto-registered window shows,
 * follows its bound view model, rebuilds when the game's language changes, hides and closes; a
 * drawing surface paints its path, image and text nodes and follows its anchor each LateUpdate;
 * a custom-drawn control draws into its block and hides when its panel scrolls it out of view.
 */
using System.Linq;
using CradleLoader.Drawing;
using CradleLoader.Drawing.Internal;
using CradleLoader.UI;
using UnityEngine;
using XX;
using Xunit;

namespace CradleLoader.Tests.Map
{
    [Collection("live game")]
    public class CuiDrawingTests
    {
        private readonly LiveGame game;

        public CuiDrawingTests(LiveGame game) => this.game = game;

        private static int Builds => (int)MapJobsTests.Sample("SampleWindow").GetField("Builds").GetValue(null);

        [Fact]
        public void AutoRegisteredWindowShowsFollowsItsBindingRebuildsOnLanguageChangeHidesAndCloses()
        {
            if (MTRX.loaded != 7) { MTRX.loaded = 7; game.Frames(1); }
            foreach (string key in new[] { "ja", "en" })
                if (TX.getFamilyByName(key) == null) TX.AFamily.Add(new TX.TXFamily(key));
            if (TX.getCurrentFamily() == null) { TX.changeFamily("ja"); game.Frames(1); }
            var window = MapJobsTests.Sample("SampleWindow");
            Assert.True(UIAPI.Cui.IsRegistered("sample_window"));

            int builds = Builds;
            UIAPI.Cui.Show("sample_window");
            Assert.Equal(CUIState.Shown, UIAPI.Cui.GetState("sample_window"));
            Assert.Equal(builds + 1, Builds);

            var model = window.GetField("Model").GetValue(null);
            model.GetType().GetProperty("Greeting").SetValue(model, "bye");
            game.Frames(1);
            Assert.Equal("bye", ((FillBlock)window.GetField("Label").GetValue(null)).text_content);

            string before = TX.getCurrentFamily()?.key;
            var other = TX.AFamily.FirstOrDefault(f => f.key != before);
            Assert.NotNull(other);
            TX.changeFamily(other.key);
            game.Frames(2);
            Assert.Equal(builds + 2, Builds);
            TX.changeFamily(before);
            game.Frames(2);

            UIAPI.Cui.Hide("sample_window");
            Assert.Equal(CUIState.Hidden, UIAPI.Cui.GetState("sample_window"));
            CUIRuntime runtime = UIAPI.Cui.Get("sample_window");
            UIAPI.Cui.Close("sample_window");
            Assert.Equal(CUIState.Destroyed, runtime.State);
            Assert.False(UIAPI.Cui.IsRegistered("sample_window"));
            model.GetType().GetProperty("Greeting").SetValue(model, "hello");
        }

        [Fact]
        public void SurfaceLaysOutItsNodesAndFollowsItsAnchorEachLateUpdate()
        {
            var anchor = new GameObject("anchor");
            anchor.transform.position = new Vector3(1f, 2f, 0f);
            var surface = DrawingAPI.CreateSurface(new DrawingSurfaceOptions { Space = DrawSpace.Screen, Plane = DrawPlane.Hud, DebugName = "test" });
            surface.Follow(anchor.transform);
            var texture = new Texture2D(4, 4);
            DrawNode node = surface.Add(c =>
            {
                c.Path(new[] { new DrawPoint(0, 0), new DrawPoint(10, 0) }, 1f, 0xFFFFFFFF);
                c.Image(new DrawImage(texture), new DrawRect(0, 8, 8, 0));
                c.Text("hi", new DrawPoint(2, 3));
            });
            game.Frames(1);

            var backend = (ScreenDrawingBackend)surface.Backend;
            Assert.True(backend.Built);
            Assert.Equal("hi", node.Render.Texts.Single().Entry.Renderer.text_content);
            Assert.Same(texture, node.Render.Images.Single().Texture);
            Assert.Equal(1f, backend.Host.transform.localPosition.x, 3);

            anchor.transform.position = new Vector3(3f, 2f, 0f);
            game.Frames(1);
            Assert.Equal(3f, backend.Host.transform.localPosition.x, 3);

            anchor.SetActive(false);
            game.Frames(1);
            Assert.False(surface.CurrentVisible);
            Object.Destroy(anchor);
            game.Frames(2);
            Assert.True(surface.IsDisposed);
        }

        private sealed class Box : ICuiCustomControl
        {
            public int Draws;
            public void Draw(DrawContext context, CuiCustomControlBounds bounds)
            {
                Draws++;
                context.Path(new[] { new DrawPoint(0, 0), new DrawPoint(bounds.Width, 0) }, 1f, 0xFFFFFFFF);
            }
        }

        [Fact]
        public void CustomControlDrawsIntoItsBlockAndHidesWhenScrolledOut()
        {
            var panel = new GameObject("panel").AddComponent<Designer>();
            var view = new GameObject("view");
            panel.AttachScroll = new GameObject("scroll").AddComponent<ScrollBox>();
            panel.AttachScroll.GobView = view;
            panel.AttachScroll.view_w = panel.AttachScroll.view_h = 2f;
            panel.AttachScroll.moveable_y = 10f;
            var data = new DsnDataImg { name = "box", swidth = 32, sheight = 32 };
            FillImageBlock block = panel.addImg(data);
            block.transform.localPosition = new Vector3(1f, -1f, 0f);
            var control = new Box();

            DrawNode node = CuiCustomControl.Attach(data, block, control, 32, 32);
            game.Frames(1);
            Assert.Equal(1, control.Draws);
            Assert.True(node.Render.SourceShape != null);
            CuiCustomControl.Invalidate(control);
            game.Frames(1);
            Assert.Equal(2, control.Draws);

            panel.AttachScroll.scroll_y = 0.5f;
            game.Frames(1);
            Assert.False(FindSurface(node).CurrentVisible);
            Object.Destroy(panel.gameObject);
            Object.Destroy(view);
            game.Frames(1);
        }

        private static DrawingSurface FindSurface(DrawNode node) =>
            ((System.Collections.Generic.List<DrawingSurface>)typeof(DrawingSurfaceRegistry)
                .GetField("surfaces", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null))
                .Single(s => s.Nodes.Contains(node));
    }
}
