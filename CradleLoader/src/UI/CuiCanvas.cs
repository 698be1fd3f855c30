/*
 * Replaces the game's row flow with explicit positions for containers registered as canvases.
 * Begin or BeginWindow records a State for the container's row in a weak table, and At queues a
 * placement. The Harmony prefix on DesignerRow.Add calls TryPlace, which positions each block from
 * its stored, pending or chained placement and records its rectangle. End or EndWindow then runs
 * ApplyLayers over those rectangles in placement order to push overlapping blocks to separate
 * depths. Rows without a State, including panels from BeginPanel, fall through to the game's
 * normal Add.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using XX;

namespace CradleLoader.UI
{
    /// <summary>
    /// Free-position layout for a <see cref="Designer"/> block container:
    /// blocks are placed at explicit positions instead of the row flow.
    /// </summary>
    public static class CuiCanvas
    {
        /// <summary>
        /// Per-canvas placement state, shared by At, TryPlace and ApplyLayers through the row it is
        /// keyed by.
        /// </summary>
        private sealed class State
        {
            public State(float height)
            {
                Height = height;
            }

            /// <summary>
            /// Canvas height fixed when the canvas began. Vertical anchors are measured against it,
            /// while the width is read from the row at each placement.
            /// </summary>
            public float Height { get; }
            /// <summary>
            /// Placement remembered per block, so a block added again returns to the same spot
            /// without being recorded twice.
            /// </summary>
            public Dictionary<
                IDesignerBlock,
                Placement
            > Placements { get; } = new Dictionary<IDesignerBlock, Placement>();
            /// <summary>
            /// Set by At and consumed by the next block placed.
            /// </summary>
            public Placement? Pending { get; set; }
            /// <summary>
            /// Top-left position just to the right of the last explicitly placed block, used for
            /// later blocks that have no placement of their own.
            /// </summary>
            public Placement? Chain { get; set; }
            /// <summary>
            /// Rectangles in placement order; ApplyLayers uses this order to decide which block
            /// goes in front.
            /// </summary>
            public List<Placed> Order { get; } = new List<Placed>();
        }

        private readonly struct Placed
        {
            public Placed(IDesignerBlock block, UnityEngine.Rect rect)
            {
                Block = block;
                Rect = rect;
            }

            public IDesignerBlock Block { get; }
            public UnityEngine.Rect Rect { get; }
        }

        private readonly struct Placement
        {
            public Placement(float x, float y, CuiAnchor anchor)
            {
                X = x;
                Y = y;
                Anchor = anchor;
            }

            public float X { get; }
            public float Y { get; }
            public CuiAnchor Anchor { get; }

            /// <summary>
            /// Converts the anchored offset to a top-left corner in canvas space, where y grows
            /// downward. Centered anchors add the offset to the centered position, while right and
            /// bottom anchors measure it inward from the far edge. Example: on a 400 by 300 canvas
            /// with a 100 by 50 block, Center with X 10 and Y -5 gives left (400-100)/2+10 = 160
            /// and top (300-50)/2-5 = 120. BottomRight with X 20 and Y 10 gives left 280 and top
            /// 240.
            /// </summary>
            public (float Left, float Top) TopLeft(
                float canvasWidth,
                float canvasHeight,
                float width,
                float height
            )
            {
                float left,
                    top;
                switch (Anchor)
                {
                    case CuiAnchor.Top:
                    case CuiAnchor.Center:
                    case CuiAnchor.Bottom:
                        left = (canvasWidth - width) / 2 + X;
                        break;
                    case CuiAnchor.TopRight:
                    case CuiAnchor.Right:
                    case CuiAnchor.BottomRight:
                        left = canvasWidth - width - X;
                        break;
                    default:
                        left = X;
                        break;
                }

                switch (Anchor)
                {
                    case CuiAnchor.Left:
                    case CuiAnchor.Center:
                    case CuiAnchor.Right:
                        top = (canvasHeight - height) / 2 + Y;
                        break;
                    case CuiAnchor.BottomLeft:
                    case CuiAnchor.Bottom:
                    case CuiAnchor.BottomRight:
                        top = canvasHeight - height - Y;
                        break;
                    default:
                        top = Y;
                        break;
                }

                return (left, top);
            }
        }

        /// <summary>
        /// Keyed weakly by row, so a State does not keep a discarded row alive.
        /// </summary>
        private static readonly ConditionalWeakTable<
            DesignerRow,
            State
        > states = new ConditionalWeakTable<DesignerRow, State>();

        public static Designer Begin(
            Designer designer,
            string name,
            float width,
            float height,
            bool scroll = false
        )
        {
            if (designer == null)
            {
                throw new System.ArgumentNullException(nameof(designer));
            }

            if (width <= 0 || height <= 0)
            {
                throw new System.ArgumentOutOfRangeException(
                    nameof(width),
                    "A canvas needs a positive width and height."
                );
            }

            // Begin inside the innermost open tab, so canvases nest.
            Designer innermost = Innermost(designer);
            Designer canvas = innermost.addTab(name, width, height, width, height, scroll);
            // Zero margins leave no gap between the canvas edge and the coordinates passed to At.
            canvas.margin_in_lr = 0;
            canvas.margin_in_tb = 0;
            canvas.item_margin_x_px = 0;
            canvas.item_margin_y_px = 0;
            // Every position is given explicitly, so disable the game's
            // automatic alignment for the items of this canvas.
            canvas.alignx = unchecked((ALIGN)(-1));
            canvas.init();

            // Registered after init and keyed by the canvas's row; the stored height is the
            // canvas's inh.
            states.Add(canvas.Row, new State(canvas.inh));
            // Once set, this flag is never cleared. It only lets TryPlace skip the table lookup
            // before any canvas exists.
            anyCanvas = true;
            return canvas;
        }

        private static bool anyCanvas;

        /// <summary>
        /// Makes <paramref name="window"/> a positional layout container:
        /// blocks added into it keep their natural size at the position
        /// given by <see cref="At"/>, free placement included.
        /// Call it right before adding the blocks.
        /// </summary>
        public static void BeginWindow(Designer window)
        {
            if (window == null)
            {
                throw new System.ArgumentNullException(nameof(window));
            }

            // checkInit runs before the row is used as a key.
            window.checkInit();
            window.alignx = unchecked((ALIGN)(-1));
            // Forget a row left over after the window was unbound and rebound.
            states.Remove(window.Row);
            // ConditionalWeakTable.Add throws on an existing key, which is why the old entry is
            // removed first.
            states.Add(window.Row, new State(window.inh));
            anyCanvas = true;
        }

        internal static void Forget(Designer designer)
        {
            // Removing the state returns the row to normal flow for any later Add.
            if (designer?.Row != null)
            {
                states.Remove(designer.Row);
            }
        }

        /// <summary>Ends a canvas opened with <see cref="BeginWindow"/>.</summary>
        public static void EndWindow(Designer window)
        {
            if (window == null)
            {
                throw new System.ArgumentNullException(nameof(window));
            }

            // A window with no canvas state is left as it is.
            if (window.Row != null && states.TryGetValue(window.Row, out State state))
            {
                ApplyLayers(state);
            }
        }

        public static Designer BeginPanel(
            Designer designer,
            string name,
            float width,
            float height,
            bool scroll = false
        )
        {
            if (designer == null)
            {
                throw new System.ArgumentNullException(nameof(designer));
            }

            if (width <= 0 || height <= 0)
            {
                throw new System.ArgumentOutOfRangeException(
                    nameof(width),
                    "A panel needs a positive width and height."
                );
            }

            Designer innermost = Innermost(designer);
            Designer panel = innermost.addTab(name, width, height, width, height, scroll);
            panel.margin_in_lr = 0;
            panel.margin_in_tb = 0;
            // Panels keep gaps between items because, having no canvas state, their blocks flow
            // through the game's own Add.
            panel.item_margin_x_px = CuiCanvas.PanelItemMarginX;
            panel.item_margin_y_px = CuiCanvas.PanelItemMarginY;
            panel.alignx = unchecked((ALIGN)(-1));
            panel.init();

            // A panel is an ordinary positional container, not a canvas,
            // so it registers no canvas state.
            return panel;
        }

        public static void End(Designer designer)
        {
            if (designer == null)
            {
                throw new System.ArgumentNullException(nameof(designer));
            }

            // The innermost open tab is the one being closed. If designer itself has no open tab,
            // there is nothing to end and this throws.
            Designer canvas = Innermost(designer);
            Designer? parent = canvas.TabParentDesigner;
            if (canvas == designer || parent == null)
            {
                throw new System.InvalidOperationException(
                    "CuiCanvas.End has no open canvas or panel to end."
                );
            }

            // Layers are applied before endTab, while the canvas's recorded order is complete.
            // Panels have no state, so they are only closed.
            if (canvas.Row != null && states.TryGetValue(canvas.Row, out State state))
            {
                ApplyLayers(state);
            }

            parent.endTab();
        }

        /// <summary>
        /// Horizontal gap left between chained blocks; ItemGap also reports it inside canvases.
        /// </summary>
        internal const float ChainGap = 14;
        /// <summary>
        /// These three constants set the depth step between overlapping blocks, the largest total
        /// shift below BaseDepth, and the depth given to a block with nothing under it.
        /// </summary>
        internal const float LayerGap = 0.004f;
        internal const float MaxLift = 0.04f;
        private const float BaseDepth = -0.01f;
        // Gaps inside a panel: wider horizontally for readability, a little looser
        // vertically between stacked rows.
        internal const float PanelItemMarginX = 14;
        internal const float PanelItemMarginY = 18;

        /// <summary>
        /// Blocks whose rectangles overlap are pushed onto distinct depth
        /// bands, later ones in front, taking the depth reached by the
        /// children of earlier blocks into account.
        /// </summary>
        private static void ApplyLayers(State state)
        {
            // Each block starts at BaseDepth and moves LayerGap beyond the floor of every earlier
            // block it overlaps, so overlaps are judged only against blocks placed before it.
            // Example: A alone gets -0.01, B overlapping A gets -0.014, and C overlapping both
            // gets -0.018. The clamp stops at BaseDepth - MaxLift = -0.05, so from then on further
            // overlapping blocks share that depth.
            int count = state.Order.Count;
            float[] floors = new float[count];
            for (int i = 0; i < count; i++)
            {
                UnityEngine.Rect rect = state.Order[i].Rect;
                float z = BaseDepth;
                for (int j = 0; j < i; j++)
                {
                    if (rect.Overlaps(state.Order[j].Rect))
                    {
                        z = System.Math.Min(z, floors[j] - LayerGap);
                    }
                }

                // A large stack must not leave the surface itself.
                z = System.Math.Max(z, BaseDepth - MaxLift);
                floors[i] = z;

                UnityEngine.Transform transform = state.Order[i].Block.getTransform();
                if (transform != null)
                {
                    IN.setZ(transform, z);
                    // Layer later blocks in front of this block's children,
                    // preserving their own depths.
                    floors[i] = z + InnerDepth(transform);
                }
            }
        }

        /// <summary>Farthest behind its position any child reaches (at most 0).</summary>
        private static float InnerDepth(UnityEngine.Transform transform)
        {
            // Compares world z values after the block's depth was set. GetComponentsInChildren
            // includes the transform itself and inactive children, so the result is 0 when no
            // child has a smaller z.
            float ownZ = transform.position.z;
            float behind = ownZ;
            foreach (UnityEngine.Transform child in transform.GetComponentsInChildren<UnityEngine.Transform>(
                true
            ))
            {
                behind = System.Math.Min(behind, child.position.z);
            }

            return behind - ownZ;
        }

        public static void At(
            Designer designer,
            float x,
            float y,
            CuiAnchor anchor = CuiAnchor.TopLeft
        )
        {
            if (designer == null)
            {
                throw new System.ArgumentNullException(nameof(designer));
            }

            // At needs the innermost open tab to be a canvas; a panel or a plain tab makes it
            // throw.
            State state = Current(designer)
                ?? throw new System.InvalidOperationException(
                    "CuiCanvas.At must be called between CuiCanvas.Begin and CuiCanvas.End."
                );
            // A second At before any block is added overwrites the first.
            state.Pending = new Placement(x, y, anchor);
        }

        /// <summary>
        /// Spacing for hand layouts: the canvas gap inside a canvas, the
        /// container's own item gap elsewhere.
        /// </summary>
        internal static float ItemGap(Designer designer)
        {
            Designer target = Innermost(designer);
            return target.Row != null && states.TryGetValue(target.Row, out _)
                ? CuiCanvas.ChainGap
                : target.item_margin_x_px;
        }

        private static Designer Innermost(Designer designer)
        {
            // Follows CurTab down to the deepest open tab.
            while (designer.CurTab != null)
            {
                designer = designer.CurTab;
            }

            return designer;
        }

        private static State? Current(Designer designer)
        {
            designer = Innermost(designer);
            return designer.Row != null && states.TryGetValue(designer.Row, out State state)
                ? state
                : null;
        }

        internal static bool TryPlace(
            DesignerRow row,
            IDesignerBlock block,
            float width,
            float height
        )
        {
            // Returning false leaves the block to the game's own Add.
            if (!anyCanvas || !states.TryGetValue(row, out State state))
            {
                return false;
            }

            UnityEngine.Transform transform = block.getTransform();
            if (transform == null)
            {
                return false;
            }

            Placement placement;
            bool explicitPosition = false;
            // A block already recorded reuses its placement and is not added to Order again, so
            // its layer and the chain stay unchanged.
            if (!state.Placements.TryGetValue(block, out placement))
            {
                // A pending placement from At wins over the chain. In a canvas where At was never
                // used, a new block has neither and falls back to row flow.
                if (state.Pending.HasValue)
                {
                    placement = state.Pending.GetValueOrDefault();
                    state.Pending = null;
                    explicitPosition = true;
                }
                else if (state.Chain.HasValue)
                {
                    placement = state.Chain.GetValueOrDefault();
                    explicitPosition = true;
                }
                else
                {
                    return false;
                }
            }

            (float left, float top) = placement.TopLeft(
                row.bounds_w_px,
                state.Height,
                width,
                height
            );

            if (explicitPosition)
            {
                state.Placements[block] = placement;
                state.Order.Add(new Placed(block, new UnityEngine.Rect(left, top, width, height)));
                // The next unplaced block goes to the right at the same top. Example: left 20 and
                // width 100 give a chain start of 20 + 100 + 14 = 134.
                state.Chain = new Placement(left + width + CuiCanvas.ChainGap, top, CuiAnchor.TopLeft);
            }
            // Reparenting under the row happens for every placed block, reused placements
            // included.
            transform.SetParent(row.Trs, false);
            // Unity Y grows upward while canvas Y grows downward.
            IN.PosP2(transform, left + width / 2, -(top + height / 2));
            // The row's recorded extent grows to include the placed rectangle and is never reduced
            // here.
            row.putted_w = UnityEngine.Mathf.Max(row.putted_w, left + width);
            row.putted_h = UnityEngine.Mathf.Max(row.putted_h, top + height);
            return true;
        }
    }

    /// <summary>
    /// Targets the three-argument Add overload by its parameter types.
    /// </summary>
    [HarmonyPatch(typeof(DesignerRow), "Add", new System.Type[]
    {
        typeof(IDesignerBlock),
        typeof(float),
        typeof(float),
    })]
    internal static class Patch_DesignerRow_Add_Canvas
    {
        [HarmonyPrefix]
        private static bool Prefix(
            DesignerRow __instance,
            IDesignerBlock Blk,
            float swidth,
            float sheight,
            ref DesignerRow __result
        )
        {
            // A false return from a Harmony prefix skips the original method, so __result must be
            // filled; it is set to the row itself.
            if (!CuiCanvas.TryPlace(__instance, Blk, swidth, sheight))
            {
                return true;
            }

            __result = __instance;
            return false;
        }
    }
}
