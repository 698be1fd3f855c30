/*
 * Connects custom-drawn controls to the drawing layer. Attach creates a screen-space HUD surface
 * that follows an anchor block, adds a node that calls the control's Draw with fixed bounds, and
 * records the node against the control in a weak table. Invalidate later redraws every live node
 * recorded for that control. When the anchor sits inside a Designer, the surface is shown only
 * while FullyInView finds the anchor's whole rectangle inside that designer's scroll viewport.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using CradleLoader.Drawing;
using UnityEngine;
using XX;

namespace CradleLoader.UI
{
    /// <summary>
    /// Owns the drawing nodes an <see cref="ICuiCustomControl"/> starts, so
    /// its logical state (model, simulation state) can repaint every
    /// rendering of it without the control holding references to them.
    /// </summary>
    public static class CuiCustomControl
    {
        /// <summary>
        /// Keyed weakly by control, so the recorded nodes go with the control. A control may have
        /// several nodes, one for each Attach.
        /// </summary>
        private static readonly ConditionalWeakTable<ICuiCustomControl,
            List<DrawNode>>
            nodes = new();

        /// <summary>
        /// Re-registers a control's drawing with the engine: the control's
        /// <see cref="ICuiCustomControl.Draw"/> runs again on the next frame.
        /// Disposed nodes are dropped first.
        /// </summary>
        public static void Invalidate(ICuiCustomControl? control)
        {
            if (control == null || !nodes.TryGetValue(control, out List<DrawNode>? list))
            {
                return;
            }

            // Drop dead nodes (e.g. a surface disposed elsewhere) before
            // invalidating the rest.
            list.RemoveAll((DrawNode node) => node.IsDisposed);
            foreach (DrawNode node in list)
            {
                node.Invalidate();
            }
        }

        public static DrawNode Attach(
            XX.DsnDataImg anchor,
            XX.FillImageBlock anchorBlock,
            ICuiCustomControl control,
            float width,
            float height
        )
        {
            if (anchor == null)
            {
                throw new ArgumentNullException(nameof(anchor));
            }

            if (anchorBlock == null)
            {
                throw new ArgumentNullException(nameof(anchorBlock));
            }

            if (control == null)
            {
                throw new ArgumentNullException(nameof(control));
            }

            // Each Attach creates its own surface; anchor supplies only the debug name.
            DrawingSurface surface = DrawingAPI.CreateSurface(
                new DrawingSurfaceOptions
                {
                    Space = DrawSpace.Screen,
                    Plane = DrawPlane.Hud,
                    Lifetime = DrawLifetime.Manual,
                    DebugName = anchor.name,
                }
            );

            CuiCustomControlBounds bounds = new CuiCustomControlBounds(width, height);
            // The lambda captures bounds built from width and height here, so every redraw uses
            // these sizes.
            DrawNode node = surface.Add((DrawContext ctx) => control.Draw(ctx, bounds));
            nodes.GetOrCreateValue(control).Add(node);

            // A panel that scrolls the anchor away would leave this drawing
            // showing outside its scroll window. Gate the surface on the anchor
            // remaining fully within the current scroll viewport; anchors
            // outside any panel are always shown.
            Transform anchorTransform = anchorBlock.getTransform();
            // Starts at the anchor's parent, so the designer found is the one that contains the
            // anchor. Its AttachScroll is read anew on each visibility check.
            Designer panel = anchorTransform != null && anchorTransform.parent != null
                ? anchorTransform.parent.GetComponentInParent<Designer>(true)
                : null;
            if (panel != null)
            {
                surface.FollowVisible = () =>
                    CuiCustomControl.FullyInView(panel.AttachScroll, anchorTransform, width, height);
            }
            surface.Follow(anchorTransform);
            return node;
        }

        private static bool FullyInView(
            ScrollBox scroll,
            Transform block,
            float width,
            float height
        )
        {
            const float Epsilon = 0.015625f; // one screen pixel

            // A missing scroll box, view or block counts as visible.
            if (scroll == null || scroll.GobView == null || block == null)
            {
                return true;
            }

            // The viewport in GobView-local space: (viewX, -viewY) to
            // (viewX + view_w, -viewY - view_h).
            float left = scroll.moveable_x * scroll.scroll_x;
            float top = -scroll.moveable_y * scroll.scroll_y;
            float right = left + scroll.view_w;
            float bottom = top - scroll.view_h;

            float halfW = width * 0.5f / 64f;
            float halfH = height * 0.5f / 64f;
            Transform local = scroll.GobView.transform;
            // The two low bits pick the corner: 0 is (-,-), 1 is (+,-), 2 is (-,+) and 3 is (+,+)
            // in the block's local space. Each corner is mapped into GobView space, and all four
            // must lie in the viewport.
            for (int corner = 0; corner < 4; corner++)
            {
                Vector3 point = new Vector3(
                    (corner & 1) == 0 ? -halfW : halfW,
                    (corner & 2) == 0 ? -halfH : halfH,
                    0
                );
                Vector3 viewed = local.InverseTransformPoint(block.TransformPoint(point));
                // An axis that cannot scroll is not checked, so overflow along it never hides the
                // drawing. Example: moveable_y 200, scroll_y 0.5 and view_h 150 give top -100 and
                // bottom -250, so a corner at y -90 lies above the view and hides the surface.
                if (scroll.moveable_x > 0)
                {
                    if (viewed.x < left - Epsilon || viewed.x > right + Epsilon)
                    {
                        return false;
                    }
                }

                if (scroll.moveable_y > 0)
                {
                    if (viewed.y > top + Epsilon || viewed.y < bottom - Epsilon)
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
