/*
 * Places one node's parts on the shared GUI renderer: a path drawer, one drawer per image and one
 * text object per text, each with its own GameObject. The source buffers built by RenderNode are
 * copied into these drawers with the node's opacity baked in. So an opacity change resubmits them,
 * while texts take the alpha directly. Each part gets a z inside the node's depth slot in a fixed
 * order: shape first, then images, then texts. ApplyDepth and ApplyVisualState must walk the parts
 * in that same order. Outside changes are ignored until the backend is built.
 */
using System;
using UnityEngine;
using XX;

namespace CradleLoader.Drawing.Internal {
    /// <summary>
    /// One drawn element over <see cref="ScreenDrawingBackend"/>'s shared GUI
    /// renderer: its own gob each, so images are free to overlap and sort in
    /// z, and its own <see cref="ScreenNode.SetDepth"/> slot.
    /// </summary>
    internal sealed class ScreenNode : RenderNode {
        private readonly ScreenDrawingBackend backend;
        private MeshDrawer shapeDrawer;
        private GameObject shapeGob;

        /// <summary>True when the baked shape has content; the shape gob is shown only then.</summary>
        private bool hasShapeContent;

        /// <summary>
        /// The node's z and the signed width of its slot, both set by the backend's Relayout.
        /// </summary>
        private float depth;
        private float depthSlot;

        internal ScreenNode(DrawNode owner, ScreenDrawingBackend backend)
            : base(owner) {
            this.backend = backend;
        }

        private string ObjectName {
            get { return string.Format("CradleLoader.Drawing.Screen.{0}.Node{1}", backend.DebugName, Owner.Sequence); }
        }

        /// <summary>
        /// Place this node's parts within its slot of the surface's band.
        /// </summary>
        internal void SetDepth(float z, float slot) {
            if (depth == z && depthSlot == slot) {
                return;
            }
            depth = z;
            depthSlot = slot;
            ApplyDepth();
        }

        /// <summary>A part shows only when both its surface and its node are visible.</summary>
        internal void ApplyActive() {
            // Text entries already disposed are skipped, and the shape gob also stays off when the
            // last rebuild baked no shape.
            bool visible = Owner.CurrentVisible && backend.SurfaceVisible;
            if (shapeGob != null) {
                shapeGob.SetActive(visible && hasShapeContent);
            }
            foreach (ImageSlot slot in Images) {
                ((ScreenImageSlot) slot).Gob.SetActive(visible);
            }
            foreach (TextSlot slot in Texts) {
                if (!slot.Entry.IsDisposed) {
                    slot.Entry.Host.SetActive(visible);
                }
            }
        }

        #region ノードから
        internal override void OnTransformChanged() {
            if (backend.Built) {
                ApplyVisualState();
            }
        }

        internal override void OnOpacityChanged() {
            if (backend.Built) {
                // Mesh opacity lives in the submitted vertex colours, so the meshes are
                // resubmitted; texts take it as an alpha instead.
                SubmitAll();
                ApplyTextOpacity();
            }
        }

        internal override void OnVisibleChanged() {
            if (backend.Built) {
                ApplyActive();
            }
        }
        #endregion


        #region 作り直し
        protected override void BeforeRebuild() {
            // EnsureReady must come first because Meshes and Host are null until it runs. The
            // shape drawer and its gob are made once and kept across rebuilds.
            backend.EnsureReady();
            if (shapeDrawer == null) {
                shapeDrawer = backend.Meshes.Make(MTRX.MtrMeshNormal);
                shapeGob = backend.Meshes.GetGob(shapeDrawer);
                shapeGob.name = ObjectName + ".Paths";
            }
        }

        protected override void AfterRebuild() {
            // The content flag is read before ApplyVisualState, whose ApplyActive uses it to show
            // or hide the shape gob. Placing the parts last also recomputes every part's z, since
            // the part count may have changed.
            hasShapeContent = SourceShape.exist_content;
            SubmitAll();
            ApplyTextOpacity();
            ApplyVisualState();
        }
        #endregion

        #region 各部の器
        protected override TextSlot NewTextSlot(int index) {
            // Text objects are parented to the backend's host, on its layer, and created visible.
            return new TextSlot {Entry = new TextMeshCacheEntry(backend.Host, backend.Host.layer, string.Format("{0}.Text{1}", ObjectName, index), true)};
        }

        protected override ImageSlot NewImageSlot() {
            return new ScreenImageSlot();
        }

        protected override void OnImageSlotCreated(ImageSlot slot, int index) {
            ScreenImageSlot image = (ScreenImageSlot) slot;
            // The shared material is used as received; the tint rides in the colours.
            image.Drawer = backend.Meshes.Make(image.Material);
            image.Gob = backend.Meshes.GetGob(image.Drawer);
            image.Gob.name = string.Format("{0}.Image{1}", ObjectName, index);
        }

        protected override void OnImageMaterialChanged(ImageSlot slot) {
            ((ScreenImageSlot) slot).Drawer.setMaterial(slot.Material);
        }

        protected override void OnImageRebaked(ImageSlot slot) {
            // Only this image is resubmitted, at the node's current opacity.
            Submit(((ScreenImageSlot) slot).Drawer, slot.SourceQuad, Owner.CurrentOpacity);
        }

        protected override void DestroyShapeObjects() {
            // DestroyDrawer chooses between returning the drawer and destroying the gob; nulling
            // the fields lets BeforeRebuild make a fresh drawer later.
            backend.DestroyDrawer(shapeDrawer, shapeGob);
            shapeDrawer = null;
            shapeGob = null;
        }

        protected override void DestroyImageObjects(ImageSlot slot) {
            ScreenImageSlot image = (ScreenImageSlot) slot;
            backend.DestroyDrawer(image.Drawer, image.Gob);
            image.Drawer = null;
            image.Gob = null;
        }

        private float PartZ(int part) {
            return depth + depthSlot * part / (1 + Images.Count + Texts.Count);
        }

        #endregion

        private void ApplyDepth() {
            // Only z changes here; x and y keep what the last ApplyVisualState set.
            int part = 0;
            if (shapeGob != null) {
                SetLocalZ(shapeGob.transform, PartZ(part));
            }
            foreach (ImageSlot slot in Images) {
                SetLocalZ(((ScreenImageSlot) slot).Gob.transform, PartZ(++part));
            }
            foreach (TextSlot slot in Texts) {
                SetLocalZ(slot.Entry.Host.transform, PartZ(++part));
            }
        }

        #region 画面反映
        private void ApplyVisualState() {
            ApplyActive();
            DrawTransform transform = Owner.CurrentTransform;
            // Rotation about z is converted from radians to degrees.
            Vector3 translation = DrawNodeGeometry.ToUnits(transform.Translation);
            Quaternion rotation = UnityEngine.Quaternion.Euler(0f, 0f, transform.Rotation * Mathf.Rad2Deg);
            Vector3 scale = new Vector3(transform.ScaleX, transform.ScaleY, 1f);

            int part = 0;
            // Shape and image geometry is baked around the node origin, so their gobs take the
            // translation itself.
            if (shapeGob != null) {
                Place(shapeGob.transform, new Vector3(translation.x, translation.y, PartZ(part)), rotation, scale);
            }
            foreach (ImageSlot slot in Images) {
                Place(((ScreenImageSlot) slot).Gob.transform, new Vector3(translation.x, translation.y, PartZ(++part)), rotation, scale);
            }
            // Texts are separate objects with their own positions, so each position goes through
            // the full node matrix to find where its gob goes; rotation and scale are still set on
            // the gob.
            Matrix4x4 matrix = DrawNodeGeometry.ToMatrix(transform);
            foreach (TextSlot slot in Texts) {
                Vector3 position = matrix.MultiplyPoint3x4(DrawNodeGeometry.ToUnits(slot.Position));
                Place(slot.Entry.Host.transform, new Vector3(position.x, position.y, PartZ(++part)), rotation, scale);
            }
        }

        /// <summary>
        /// Copy a source mesh into a GUI renderer's drawer, tinted by opacity.
        /// </summary>
        private static void Submit(MeshDrawer target, MeshDrawer source, float opacity) {
            // The target is cleared and refilled from the source each time, with Col set to the
            // opacity tint before the copy; updateForMeshRenderer then pushes the result to the
            // renderer.
            target.clear(false);
            target.Col = TintWhite(opacity);
            target.RotaTempMeshDrawer(0f, 0f, 1f, 1f, 0f, source, false, true, 0, -1, 0, -1);
            target.updateForMeshRenderer();
        }

        private void SubmitAll() {
            float opacity = Owner.CurrentOpacity;
            if (shapeDrawer != null && SourceShape != null) {
                Submit(shapeDrawer, SourceShape, opacity);
            }
            // The foreach casts each slot to ScreenImageSlot, which holds for every slot
            // NewImageSlot makes.
            foreach (ScreenImageSlot slot in Images) {
                Submit(slot.Drawer, slot.SourceQuad, opacity);
            }
        }

        private void ApplyTextOpacity() {
            // Clamped to 0..1, the same clamp TintWhite applies to the meshes.
            float opacity = Mathf.Clamp01(Owner.CurrentOpacity);
            foreach (TextSlot slot in Texts) {
                slot.Entry.Renderer.Alpha(opacity);
            }
        }

        private static void SetLocalZ(Transform t, float z) {
            Vector3 p = t.localPosition;
            t.localPosition = new Vector3(p.x, p.y, z);
        }

        private static void Place(Transform t, Vector3 position, Quaternion rotation, Vector3 scale) {
            t.localPosition = position;
            t.localRotation = rotation;
            t.localScale = scale;
        }
        #endregion
    }

    internal sealed class ScreenImageSlot : ImageSlot {
        /// <summary>The shared GUI renderer's drawer for this image.</summary>
        internal MeshDrawer Drawer;

        /// <summary>The drawer's own GameObject, for placement and the per-node active state.</summary>
        internal GameObject Gob;
    }
}
