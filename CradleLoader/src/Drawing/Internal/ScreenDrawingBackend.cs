/*
 * Manages one surface's host GameObject and shared GUI renderer, which EnsureReady creates on
 * first need. The host's x and y follow the surface position and its z is the surface's back.
 * Relayout spreads the visible nodes, in draw order, across a depth band toward negative z from
 * that back, and each ScreenNode then spreads its own parts within its share. A band can be
 * reassigned until PinDepth fixes it. Nodes destroy their drawers through this class, so the
 * choice depends on whether the renderer still exists.
 */
using System;
using System.Collections.Generic;
using CradleLoader.Infra;
using UnityEngine;
using XX;

namespace CradleLoader.Drawing.Internal {
    /// <summary>
    /// One host GameObject, one <see cref="MultiMeshRenderer"/>, and one node per
    /// paint. The nodes of a surface share the host and its renderer on the
    /// GUI layer.
    /// </summary>
    internal sealed class ScreenDrawingBackend : DrawingBackend {
        private GameObject host;
        private MultiMeshRenderer meshes;

        /// <summary>
        /// The host's placement along Z.
        /// </summary>
        private float backZ;
        /// <summary>
        /// Reused buffer of the visible nodes, refilled on every Relayout.
        /// </summary>
        private readonly List<ScreenNode> visibleInDrawOrder = new List<ScreenNode>();
        /// <summary>
        /// Depth of the band the surface's visible nodes are spread across.
        /// </summary>
        private float bandDepth = UiDepth.PinnedSurfaceDepth;

        internal ScreenDrawingBackend(DrawingSurface surface)
            : base(surface) {
        }

        internal bool Built {
            get { return meshes != null; }
        }

        internal GameObject Host {
            get { return host; }
        }

        internal MultiMeshRenderer Meshes {
            get { return meshes; }
        }

        /// <summary>True once a back has been imposed on this surface; later depth bands are then ignored.</summary>
        internal bool DepthPinned {
            get;
            private set;
        }

        internal string DebugName {
            get { return Surface.DebugName; }
        }

        internal bool SurfaceVisible {
            get { return Surface.CurrentVisible; }
        }

        #region 生成

        internal override RenderNode CreateNode(DrawNode owner) {
            return new ScreenNode(owner, this);
        }
        #endregion

        #region 反映

        /// <summary>Give this surface its own depth band, unless its depth is pinned.</summary>
        internal void AssignDepthBand(float back, float depth) {
            if (DepthPinned) {
                return;
            }
            SetDepthBand(back, depth);
        }

        /// <summary>Impose this surface's back and stop later depth bands from moving it.</summary>
        internal void PinDepth(float back) {
            DepthPinned = true;
            // The flag is set first, so every later AssignDepthBand call returns early; the band
            // depth goes back to the default, and PinDepth itself can still move the back.
            SetDepthBand(back, UiDepth.PinnedSurfaceDepth);
        }

        private void SetDepthBand(float back, float depth) {
            // Unchanged values do nothing. Before the host exists the values are only stored, and
            // EnsureReady applies the back when it positions the host.
            if (backZ == back && bandDepth == depth) {
                return;
            }
            backZ = back;
            bandDepth = depth;
            if (host != null) {
                ApplyHostPosition();
                Relayout();
            }
        }

        internal override void OnSurfaceVisibleChanged() {
            IReadOnlyList<DrawNode> nodes = Surface.Nodes;
            // Each node's Render is cast to ScreenNode, since CreateNode here makes only
            // ScreenNodes.
            for (int i = 0; i < nodes.Count; i++) {
                ((ScreenNode) nodes[i].Render).ApplyActive();
            }
        }

        internal override void OnSurfacePositionChanged() {
            if (host != null) {
                ApplyHostPosition();
            }
        }

        /// <summary>
        /// Create the host GameObject and its renderer once, on the GUI layer.
        /// </summary>
        internal void EnsureReady() {
            if (Built) {
                return;
            }
            int layer = LayerMask.NameToLayer(IN.gui_layer_name);
            // NameToLayer returns -1 for an unknown name; throwing here keeps the host from being
            // built on a wrong layer.
            if (layer < 0) {
                throw new InvalidOperationException("GUI layer was not found: " + IN.gui_layer_name);
            }
            host = new GameObject("CradleLoader.Drawing.Screen." + Surface.DebugName);
            host.layer = layer;
            // Keeps the host across scene loads; in this class it is destroyed only by Dispose.
            UnityEngine.Object.DontDestroyOnLoad(host);
            // The host is placed before the renderer is added, using the current surface position
            // and backZ.
            ApplyHostPosition();

            meshes = host.AddComponent<MultiMeshRenderer>();
            meshes.BaseZ(0f);
            meshes.use_valotile = true;
            meshes.valotile_enabled = true;
        }

        /// <summary>Spreads the visible nodes, in draw order, across the depth band.</summary>
        internal override void Relayout() {
            if (!Built) {
                return;
            }
            visibleInDrawOrder.Clear();
            // Hidden nodes take no share, so the band is divided among the visible nodes only.
            IReadOnlyList<DrawNode> nodes = Surface.DrawOrder;
            for (int i = 0; i < nodes.Count; i++) {
                if (nodes[i].CurrentVisible) {
                    visibleInDrawOrder.Add((ScreenNode) nodes[i].Render);
                }
            }
            int n = visibleInDrawOrder.Count;
            // With n visible nodes the band is cut into n + 1 negative steps and node i takes step
            // i + 1, which leaves the host's own z free. For bandDepth 0.001 and n = 3, share is
            // -0.00025, so the nodes sit at -0.00025, -0.0005 and -0.00075, each with a slot of
            // -0.00025.
            float share = -bandDepth / (n + 1);
            for (int i = 0; i < n; i++) {
                visibleInDrawOrder[i].SetDepth(share * (i + 1), share);
            }
        }

        internal override void Dispose() {
            // Destroying the host also destroys its children, such as the text objects parented to
            // it; clearing the fields makes Built report false.
            if (host != null) {
                UnityEngine.Object.Destroy(host);
            }
            host = null;
            meshes = null;
            visibleInDrawOrder.Clear();
        }

        private void ApplyHostPosition() {
            Vector3 position = DrawNodeGeometry.ToUnits(Surface.CurrentPosition);
            host.transform.localPosition = new Vector3(position.x, position.y, backZ);
        }

        #endregion

        #region 内部共通（ノードから）

        /// <summary>
        /// Return a node's drawer to its renderer — or destroy the gob, if there
        /// is no renderer to return it to.
        /// </summary>
        internal void DestroyDrawer(MeshDrawer drawer, GameObject gob) {
            // With a renderer present the drawer goes back through DestroyOne; the gob is
            // destroyed directly only when no renderer remains, as after Dispose.
            if (drawer != null && meshes != null) {
                meshes.DestroyOne(drawer);
            } else if (gob != null) {
                UnityEngine.Object.Destroy(gob);
            }
        }
        #endregion
    }
}
