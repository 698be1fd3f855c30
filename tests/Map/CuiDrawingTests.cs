/*
 * The CUI and drawing jobs on the live game: the sample mod's auto-registered window shows,
 * follows its bound view model (a list change rebuilding it once a frame), rebuilds when the game's language changes, hides and closes; a
 * drawing surface paints its path, image and text nodes and follows its anchor each LateUpdate,
 * and a node hides, fades, moves and draws another part of its image in what it submits;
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
    /// <summary>
    /// The tests share the live game through the collection, so each one hides, closes or destroys
    /// what it creates.
    /// </summary>
    [Collection("live game")]
    public class CuiDrawingTests
    {
        private readonly LiveGame game;

        public CuiDrawingTests(LiveGame game) => this.game = game;

        /// <summary>
        /// The sample window's static Builds counter goes up each time the window builds. It is
        /// read through reflection because the sample mod's types are only reached at run time.
        /// </summary>
        private static int Builds => (int)MapJobsTests.Sample("SampleWindow").GetField("Builds").GetValue(null);

        [Fact]
        public void AutoRegisteredWindowShowsFollowsItsBindingRebuildsOnLanguageChangeHidesAndCloses()
        {
            // When MTRX.loaded already holds 7, no frame is spent. Otherwise it is set and one
            // frame runs.
            if (MTRX.loaded != 7) { MTRX.loaded = 7; game.Frames(1); }
            foreach (string key in new[] { "_", "en" })
                if (TX.getFamilyByName(key) == null) TX.AFamily.Add(new TX.TXFamily(key));
            // The current text container is kept so that the shared game can be given it back at
            // the end.
            var language = TX.TxCon;
            if (TX.getCurrentFamily() == null) { TX.changeFamily("_"); game.Frames(1); }
            var window = MapJobsTests.Sample("SampleWindow");
            Assert.True(UIAPI.Cui.IsRegistered("sample_window"));

            int builds = Builds;
            UIAPI.Cui.Show("sample_window");
            Assert.Equal(CUIState.Shown, UIAPI.Cui.GetState("sample_window"));
            // Showing the window builds it exactly once.
            Assert.Equal(builds + 1, Builds);

            var model = window.GetField("Model").GetValue(null);
            model.GetType().GetProperty("Greeting").SetValue(model, "bye");
            game.Frames(1);
            Assert.Equal("bye", ((FillBlock)window.GetField("Label").GetValue(null)).text_content);
            var entries = (System.Collections.ObjectModel.ObservableCollection<string>)model.GetType().GetProperty("Entries").GetValue(model);
            entries.Add("one");
            entries.Add("two");
            game.Frames(1);
            // Two additions in the same frame cause one rebuild, so the count rises by one, from
            // builds + 1 to builds + 2.
            Assert.Equal(builds + 2, Builds);
            builds++;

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
            // Greeting is set back to "hello" on the shared model before the test ends.
            model.GetType().GetProperty("Greeting").SetValue(model, "hello");
            // The shared game goes back to the language it had.
            TX.TxCon = language;
        }

        [Fact]
        public void SurfaceLaysOutItsNodesAndFollowsItsAnchorEachLateUpdate()
        {
            var anchor = new GameObject("anchor");
            anchor.transform.position = new Vector3(1f, 2f, 0f);
            // This is a screen-space surface on the HUD plane. Its host object is what follows the
            // anchor.
            var surface = DrawingAPI.CreateSurface(new DrawingSurfaceOptions { Space = DrawSpace.Screen, Plane = DrawPlane.Hud, DebugName = "test" });
            surface.Follow(anchor.transform);
            var texture = new Texture2D(4, 4);
            DrawNode node = surface.Add(c =>
            {
                c.Path(new[] { new DrawPoint(0, 0), new DrawPoint(10, 0) }, 1f, 0xFFFFFFFF);
                c.Image(new DrawImage(texture), new DrawRect(0, 8, 8, 0));
                c.Text("hi", new DrawPoint(2, 3));
            });
            // One frame lets the surface build its backend and lay out the path, image and text
            // nodes.
            game.Frames(1);

            var backend = (ScreenDrawingBackend)surface.Backend;
            Assert.True(backend.Built);
            Assert.Equal("hi", node.Render.Texts.Single().Entry.Renderer.text_content);
            Assert.Same(texture, node.Render.Images.Single().Texture);
            // The host's local x matches the anchor's x of 1. After the anchor moves to 3, the
            // next frame's LateUpdate moves the host to 3.
            Assert.Equal(1f, backend.Host.transform.localPosition.x, 3);

            anchor.transform.position = new Vector3(3f, 2f, 0f);
            game.Frames(1);
            Assert.Equal(3f, backend.Host.transform.localPosition.x, 3);

            // Deactivating the anchor hides the surface within a frame. Destroying the anchor
            // disposes the surface after two frames.
            anchor.SetActive(false);
            game.Frames(1);
            Assert.False(surface.CurrentVisible);
            Object.Destroy(anchor);
            game.Frames(2);
            Assert.True(surface.IsDisposed);
        }

        [Fact]
        public void NodeHidesFadesMovesAndSwitchesItsImageSourceInWhatItSubmitsAndTheSurfaceCountsIt()
        {
            var surface = DrawingAPI.CreateSurface(new DrawingSurfaceOptions { Space = DrawSpace.Screen, Plane = DrawPlane.Hud, DebugName = "moves" });
            surface.Add(c => c.Path(new[] { new DrawPoint(0, 0), new DrawPoint(10, 0) }, 1f, 0xFFFFFFFF));
            DrawNode node = surface.Add(c =>
            {
                c.Image(new DrawImage(new Texture2D(256, 128)), new DrawRect(0, 8, 8, 0));
                c.Text("hi", new DrawPoint(0, 0));
            });
            game.Frames(1);
            Assert.Equal((8, 4, 1), surface.Stats);

            // The screen image slot exposes the GameObject and mesh that the node's image is drawn
            // with.
            GameObject gob = ((ScreenImageSlot)node.Render.Images[0]).Gob;
            Mesh mesh = gob.GetComponent<MeshFilter>().sharedMesh;
            // Visibility, opacity, transform and image source take effect at once, with no frame
            // between the call and the check.
            node.SetVisible(false);
            Assert.False(gob.activeSelf);
            node.SetOpacity(0.5f);
            // Half opacity comes out as 127 in the vertex colors' alpha, out of 255, and as 0.5 on
            // the text renderer.
            Assert.Equal(127, mesh.colors32[0].a);
            Assert.Equal(0.5f, node.Render.Texts[0].Entry.Renderer.alpha);
            // An offset of PixelsPerUnit pixels becomes 1 unit of local x, and the scale of 2 is
            // applied as given.
            node.SetTransform(new DrawTransform(new DrawPoint(DrawNodeGeometry.PixelsPerUnit, 0), 0f, 2f, 2f));
            Assert.Equal((1f, 2f), (gob.transform.localPosition.x, gob.transform.localScale.x));
            // On the 256 by 128 texture, a left edge of 64 gives u = 64/256 = 0.25 and a top of 64
            // gives v = 64/128 = 0.5.
            Assert.True(node.SetImageSource(0, new DrawRect(64, 64, 128, 0)));
            Assert.Equal((0.25f, 0.5f), (mesh.uv[0].x, mesh.uv[1].y));
            // The node has only one image, so index 1 is refused and false is returned.
            Assert.False(node.SetImageSource(1, new DrawRect(0, 1, 1, 0)));
            surface.Dispose();
        }

        /// <summary>
        /// This control counts its draws and draws a one-pixel line across its block's width.
        /// </summary>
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
            // The scroll box shows a 2 by 2 unit view that can move 10 units down. The block sits
            // at (1, -1) inside it.
            panel.AttachScroll = new GameObject("scroll").AddComponent<ScrollBox>();
            panel.AttachScroll.GobView = view;
            panel.AttachScroll.view_w = panel.AttachScroll.view_h = 2f;
            panel.AttachScroll.moveable_y = 10f;
            var data = new DsnDataImg { name = "box", swidth = 32, sheight = 32 };
            FillImageBlock block = panel.addImg(data);
            block.transform.localPosition = new Vector3(1f, -1f, 0f);
            var control = new Box();

            // Attach gives the control a 32 by 32 node, and the first frame draws it once.
            DrawNode node = CuiCustomControl.Attach(data, block, control, 32, 32);
            game.Frames(1);
            Assert.Equal(1, control.Draws);
            Assert.True(node.Render.SourceShape != null);
            // Invalidate makes the control draw again on the next frame rather than at the moment
            // of the call.
            CuiCustomControl.Invalidate(control);
            game.Frames(1);
            Assert.Equal(2, control.Draws);

            // Scrolling halfway moves the block out of the view, so its surface hides.
            panel.AttachScroll.scroll_y = 0.5f;
            game.Frames(1);
            Assert.False(FindSurface(node).CurrentVisible);
            Object.Destroy(panel.gameObject);
            Object.Destroy(view);
            game.Frames(1);
        }

        /// <summary>
        /// The registry keeps its surfaces in a private static list. Single finds the one surface
        /// holding the node and throws if no surface, or more than one, holds it.
        /// </summary>
        private static DrawingSurface FindSurface(DrawNode node) =>
            ((System.Collections.Generic.List<DrawingSurface>)typeof(DrawingSurfaceRegistry)
                .GetField("surfaces", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null))
                .Single(s => s.Nodes.Contains(node));

        private sealed class Tools : CuiViewModel, ICUI
        {
            private bool extraShown = true;
            /// <summary>
            /// Set raises the change that the bindings made in BuildUI listen to, so Extra follows
            /// ExtraShown.
            /// </summary>
            public bool ExtraShown { get => extraShown; set => Set(ref extraShown, value); }
            public CuiSearchBar Search;
            public aBtn First, Second, Extra;
            public FillBlock Placed;
            public DsnDataImg Picture;

            /// <summary>
            /// The name is the id this window is registered under.
            /// </summary>
            public string Name => "cl_tests/tools";

            public nel.UiBoxDesigner GetUIWindow(nel.UiBoxDesignerFamily source)
                => source.Create("Tools", 0f, 0f, 400f, 300f, -1, 30f, nel.UiBoxDesignerFamily.MASKTYPE.FULL);

            public void BuildUI(nel.UiBoxDesigner designer)
            {
                CuiBinder b = CuiBinder.Begin(this, designer);
                Search = CuiSearchBar.Add(designer, "find");
                First = designer.addButton(new DsnDataButton { name = "first", title = "first", w = 100, h = 30 });
                Second = designer.addButton(new DsnDataButton { name = "second", title = "second", w = 100, h = 30 });
                Extra = designer.addButton(new DsnDataButton { name = "extra", title = "extra", w = 100, h = 30 });
                b.Description(First, this, nameof(ExtraShown), () => "about first");
                b.Visible(Extra, this, nameof(ExtraShown), () => ExtraShown);
                CuiNavigation.Link(First, CuiDirection.Right, Second);
                CuiCanvas.Begin(designer, "canvas", 200f, 100f);
                // Inside the canvas the text is placed at (10, 20). Its local position of (30,
                // -35) is 10 plus half its width of 40, and minus 20 plus half its height of 30.
                CuiCanvas.At(designer, 10f, 20f);
                Placed = designer.addP(new DsnDataP { name = "placed", text = "here", swidth = 40f, sheight = 30f });
                CuiCanvas.End(designer);
                Picture = new DsnDataImg { name = "picture" };
                // The source rectangle from 0 to 0.5 in width and 0 to 1 in height on the 256 by
                // 128 texture gives a UV rect of 128 by 128 pixels.
                CuiImage.Assign(Picture, new MImage(new Texture2D(256, 128)), 0f, 0f, 0.5f, 1f, 64f, 32f, 1f);
                b.Complete();
            }
        }

        [Fact]
        public void DialogsSearchBarNavigationVisibilityCanvasDetailPopupAndImagesWorkOnTheDesigner()
        {
            if (MTRX.loaded != 7) { MTRX.loaded = 7; game.Frames(1); }
            bool cancelled = false;
            // Holding cancel for two frames runs the dialog's cancel callback and closes it.
            CuiDialogHandle dialog = CuiDialog.Confirm("Sure?", () => { }, () => cancelled = true);
            Assert.True(CuiDialog.AnyOpen);
            IN.cancel_pd = true;
            game.Frames(2);
            Assert.True(cancelled);
            Assert.False(dialog.IsOpen);

            var tools = new Tools();
            CUIRuntime runtime = UIAPI.Cui.Register(tools);
            runtime.Show();
            Assert.Equal("find", tools.Search.Field.name);
            Assert.Same(tools.Second, tools.First.ANavi[(int)CuiDirection.Right]);
            Assert.Same(tools.First, tools.Second.ANavi[(int)CuiDirection.Left]);

            // Turning ExtraShown off hides Extra at once, and binding the window again keeps it
            // hidden.
            tools.ExtraShown = false;
            Assert.True(tools.Extra.hidden);
            runtime.Window.bind();
            Assert.True(tools.Extra.hidden);

            Assert.Equal((30f, -35f), (tools.Placed.transform.localPosition.x, tools.Placed.transform.localPosition.y));
            Assert.Equal(new Rect(0f, 0f, 128f, 128f), tools.Picture.UvRect);
            Assert.Equal(0.25f, tools.Picture.scale);

            // Hovering First makes it the current item of the window's detail popup, shown with
            // the description bound to it.
            tools.First.executeHover();
            game.Frames(1);
            Assert.Same(tools.First, CuiDetailPopup.Find(runtime.Window).Current);
            runtime.Destroy();
        }
    }
}
