/*
 * One drawing surface: an ordered list of nodes over a backend. Add paints a node on the next
 * LateUpdate; Follow makes the surface track a transform's position and active state, and pins
 * its depth just in front of that transform so it shows over the window it sits in. LateUpdate,
 * called by the registry, first follows, then repaints the nodes invalidated since the last frame
 * and relayouts the backend once when any was repainted. A followed transform that is destroyed
 * disposes the surface. Stats sums what the nodes hold since their last paint.
 */
using System;
using System.Collections.Generic;
using CradleLoader.Drawing.Internal;
using CradleLoader.Infra;
using UnityEngine;

namespace CradleLoader.Drawing {
    /// <summary>
    /// A set of <see cref="DrawNode"/>s drawn together at one position and depth.
    /// </summary>
    public sealed class DrawingSurface : IDisposable {
        private readonly List<DrawNode> nodes = new List<DrawNode>();
        private Transform followed;
        private bool following;
        private int nextSequence;

        internal DrawingSurface(DrawingSurfaceOptions options) {
            DebugName = options.DebugName ?? "";
            Plane = options.Plane;
            // Screen is the only space, so every surface gets the screen backend.
            Backend = new ScreenDrawingBackend(this);
        }

        public string DebugName { get; }

        public DrawPlane Plane { get; }

        internal DrawingBackend Backend { get; }

        /// <summary>
        /// Read each LateUpdate; while it returns false the surface is hidden. Null shows it.
        /// </summary>
        public Func<bool> FollowVisible { get; set; }

        /// <summary>Whether the surface was shown at the last LateUpdate.</summary>
        public bool CurrentVisible { get; private set; } = true;

        /// <summary>The surface origin in screen pixels, set by following.</summary>
        public DrawPoint CurrentPosition { get; private set; }

        public bool IsDisposed { get; private set; }

        /// <summary>The live nodes, oldest first.</summary>
        public IReadOnlyList<DrawNode> Nodes {
            get { return nodes; }
        }

        /// <summary>The nodes back to front: the order they were added in.</summary>
        public IReadOnlyList<DrawNode> DrawOrder {
            get { return nodes; }
        }

        /// <summary>
        /// The vertices and triangles of the nodes' shapes and image quads, and their texts.
        /// </summary>
        public (int Vertices, int Triangles, int Texts) Stats {
            get {
                int vertices = 0;
                int triangles = 0;
                int texts = 0;
                foreach (DrawNode node in nodes) {
                    node.Render.AddStats(ref vertices, ref triangles, ref texts);
                }
                return (vertices, triangles, texts);
            }
        }

        /// <summary>Whether the surface's depth was pinned by following a transform.</summary>
        internal bool Pinned {
            get { return following; }
        }

        /// <summary>
        /// Adds a node whose content is what <paramref name="paint"/> draws; it runs on the next
        /// LateUpdate and again after each <see cref="DrawNode.Invalidate"/>.
        /// </summary>
        public DrawNode Add(Action<DrawContext> paint) {
            if (paint == null) {
                throw new ArgumentNullException(nameof(paint));
            }
            if (IsDisposed) {
                throw new ObjectDisposedException(DebugName);
            }
            DrawNode node = new DrawNode(paint, ++nextSequence);
            node.Render = Backend.CreateNode(node);
            nodes.Add(node);
            return node;
        }

        /// <summary>
        /// Tracks <paramref name="target"/> from the next LateUpdate: its position, its active
        /// state, and a depth just in front of it.
        /// </summary>
        public void Follow(Transform target) {
            followed = target;
            following = target != null;
        }

        /// <summary>Releases every node and the backend's objects, and leaves the registry.</summary>
        public void Dispose() {
            if (IsDisposed) {
                return;
            }
            IsDisposed = true;
            foreach (DrawNode node in nodes) {
                node.Release();
            }
            nodes.Clear();
            Backend.Dispose();
            DrawingSurfaceRegistry.Remove(this);
        }

        internal void LateUpdate() {
            if (following && followed == null) {
                // Unity null: the followed transform was destroyed with its window.
                Dispose();
                return;
            }

            bool visible = (followed == null || followed.gameObject.activeInHierarchy)
                && (FollowVisible == null || FollowVisible());
            if (visible != CurrentVisible) {
                CurrentVisible = visible;
                Backend.OnSurfaceVisibleChanged();
            }

            if (followed != null) {
                Vector3 world = followed.position;
                DrawPoint position = new DrawPoint(world.x * DrawNodeGeometry.PixelsPerUnit, world.y * DrawNodeGeometry.PixelsPerUnit);
                if (position.X != CurrentPosition.X || position.Y != CurrentPosition.Y) {
                    CurrentPosition = position;
                    Backend.OnSurfacePositionChanged();
                }
                // Negative z is nearer, so the lift puts the surface in front of its anchor.
                ((ScreenDrawingBackend) Backend).PinDepth(world.z - UiDepth.CustomControlLift);
            }

            bool repainted = false;
            foreach (DrawNode node in nodes) {
                repainted |= node.RepaintIfInvalid();
            }
            if (repainted) {
                Backend.Relayout();
            }
        }
    }
}
