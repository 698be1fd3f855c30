/*
 * Keeps one drawn element's content in a backend-neutral form and brings it into line with a list
 * of draw ops. Rebuild walks the ops once. Path ops are baked into a single shape buffer, and
 * image and text ops fill slots by their running index: existing slots are reused and the surplus
 * is trimmed from the end. Backends plug in through the abstract slot factories and the virtual
 * hooks, which Rebuild calls in a fixed order: BeforeRebuild, then the per-slot creation or
 * material hooks, then AfterRebuild. Each image slot holds a reference on a shared material, so
 * every path that drops a slot goes through ReleaseImage.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using XX;

namespace CradleLoader.Drawing.Internal {
    /// <summary>
    /// One drawn element (an image, a set of text, or outline shapes) and the
    /// per-backend objects that draw it. The baked source geometry, the texts
    /// and the images are kept here; backends add their own objects through
    /// the hooks below.
    /// </summary>
    internal abstract class RenderNode {
        protected RenderNode(DrawNode owner) {
            Owner = owner;
        }

        /// <summary>Prepare a new glyph renderer.</summary>
        protected abstract TextSlot NewTextSlot(int index);

        /// <summary>Prepare a new image slot of the backend's own type.</summary>
        protected abstract ImageSlot NewImageSlot();

        internal DrawNode Owner { get; }

        /// <summary>
        /// The shapes, geometry only, laid out around the node origin. Baked from
        /// <see cref="DrawOp"/>s (see <see cref="PathGeometry"/>).
        /// </summary>
        internal MeshDrawer SourceShape { get; private set; }

        internal List<TextSlot> Texts { get; } = new List<TextSlot>();
        internal List<ImageSlot> Images { get; } = new List<ImageSlot>();

        /// <summary>
        /// Every source buffer, whether the shape or an image quad, is made the same way with
        /// draw_gl_only set; these buffers hold source geometry that a backend copies into its own
        /// drawers.
        /// </summary>
        internal static MeshDrawer CreateSourceBuffer() {
            return new MeshDrawer(null, 4, 6) {draw_gl_only = true};
        }

        /// <summary>
        /// Opacity is clamped to 0..1 and scaled to the alpha byte while the colour channels stay
        /// white: 0.5 gives 127 because the cast truncates 127.5, and 1.7 clamps to 255.
        /// </summary>
        internal static Color32 TintWhite(float opacity) {
            return new Color32(255, 255, 255, (byte) (UnityEngine.Mathf.Clamp01(opacity) * 255f));
        }

        #region Build
        /// <summary>
        /// Regenerate everything from the ops.
        /// </summary>
        internal void Rebuild(IReadOnlyList<DrawOp> ops) {
            // The backend hook runs first so its renderer and handles exist before any slot is
            // created; ScreenNode needs its host here because new text slots are parented to it.
            BeforeRebuild();

            // The shape buffer is created once and cleared on later rebuilds, then reset to
            // identity at z 0 so all paths bake around the node origin.
            if (SourceShape == null) {
                SourceShape = CreateSourceBuffer();
            } else {
                SourceShape.clear(false);
            }
            SourceShape.Identity();
            SourceShape.base_z = 0f;

            // These counters give each image and text op its slot index in op order: ops Text,
            // Image, Text put the texts in slots 0 and 1 and the image in slot 0. Ops of any other
            // kind are ignored.
            int textSlot = 0;
            int imageSlot = 0;
            for (int i = 0; i < ops.Count; i++) {
                DrawOp op = ops[i];
                switch (op.Kind) {
                    case DrawOpKind.Path:
                        PathGeometry.Bake(SourceShape, op);
                        break;
                    case DrawOpKind.Image:
                        SetImage(imageSlot++, op);
                        break;
                    case DrawOpKind.Text:
                        SetText(textSlot++, op);
                        break;
                }
            }

            // Erase slots left over above the new content.
            while (Texts.Count > textSlot) {
                // Removing the last element each time keeps the lower indices in place, and the
                // next rebuild reuses them.
                int last = Texts.Count - 1;
                Texts[last].Entry.Dispose();
                Texts.RemoveAt(last);
            }
            // Images go through ReleaseImage, which also drops the shared material reference and
            // the backend's objects, whereas texts only need their entry disposed.
            while (Images.Count > imageSlot) {
                int last = Images.Count - 1;
                ReleaseImage(Images[last]);
                Images.RemoveAt(last);
            }

            // AfterRebuild runs only after trimming, so the backend sees the final slot counts.
            AfterRebuild();
        }

        /// <summary>
        /// Indices rise by one per op, so when the index reaches the end of the list it equals
        /// Count and an append is always enough. UpdateContent itself skips the redraw when text
        /// and style are unchanged.
        /// </summary>
        private void SetText(int index, DrawOp op) {
            if (index >= Texts.Count) {
                Texts.Add(NewTextSlot(index));
            }
            TextSlot slot = Texts[index];
            slot.Entry.UpdateContent(op.Text, op.TextStyle);
            slot.Position = op.Position;
        }

        /// <summary>
        /// A new slot gets its source quad and a material reference before OnImageSlotCreated, so
        /// the backend can build its drawer from slot.Material. A reused slot swaps materials only
        /// when the texture differs. Every path then refreshes the destination, source rect and
        /// tint and bakes the quad again.
        /// </summary>
        private void SetImage(int index, DrawOp op) {
            Texture2D texture = op.Image.Texture;

            ImageSlot slot;
            if (index >= Images.Count) {
                slot = NewImageSlot();
                slot.SourceQuad = CreateSourceBuffer();
                slot.Material = SharedImageMaterials.Acquire(texture);
                slot.Texture = texture;
                Images.Add(slot);
                OnImageSlotCreated(slot, index);
            } else {
                slot = Images[index];
                if (slot.Texture != texture) {
                    // The new material is acquired before the old one is released.
                    Texture2D old = slot.Texture;
                    slot.Material = SharedImageMaterials.Acquire(texture);
                    slot.Texture = texture;
                    // The hook points the backend's drawer at the new material while the old
                    // texture still holds its reference, so Release below can destroy the old
                    // material only once this slot no longer draws with it.
                    OnImageMaterialChanged(slot);
                    SharedImageMaterials.Release(old);
                }
            }
            slot.Destination = op.Destination;
            slot.SourceRect = op.SourceRect;
            slot.TintArgb = op.TintArgb;
            slot.Bake();
        }

        /// <summary>
        /// 引数 <paramref name="sourcePixelRect"/> はピクセル矩形である。
        /// ImageSlot.Bake が UV へ変換する。
        /// </summary>
        internal bool SetImageSource(int index, DrawRect sourcePixelRect) {
            // The unsigned cast folds the negative check into the upper bound: -1 becomes
            // 4294967295, which is never below Count, so it returns false just like an index past
            // the end.
            if ((uint) index >= (uint) Images.Count) {
                return false;
            }
            ImageSlot slot = Images[index];
            // Only the source rect changes here; destination and tint keep their last values, and
            // the hook lets the backend resubmit just this slot.
            slot.SourceRect = sourcePixelRect;
            slot.Bake();
            OnImageRebaked(slot);
            return true;
        }

        /// <summary>
        /// Backend objects are destroyed before the material reference is released, and every field
        /// is nulled so the slot holds nothing afterwards.
        /// </summary>
        private void ReleaseImage(ImageSlot slot) {
            DestroyImageObjects(slot);
            SharedImageMaterials.Release(slot.Texture);
            slot.Texture = null;
            slot.Material = null;
            slot.SourceQuad?.destruct();
            slot.SourceQuad = null;
        }
        #endregion

        #region Lifecycle
        /// <summary>
        /// Tears down every slot the way Rebuild's trim does for surplus ones. A later Rebuild can
        /// still start over, because SourceShape is recreated when null.
        /// </summary>
        internal void Release() {
            DestroyShapeObjects();
            SourceShape?.destruct();
            SourceShape = null;

            foreach (TextSlot slot in Texts) {
                slot.Entry.Dispose();
            }
            foreach (ImageSlot slot in Images) {
                ReleaseImage(slot);
            }
            Texts.Clear();
            Images.Clear();
        }

        /// <summary>
        /// Adds this node's current content: the baked shape and image buffers
        /// and the number of texts.
        /// </summary>
        internal void AddStats(ref int vertices, ref int triangles, ref int texts) {
            // The shape buffer is skipped when absent, as it is after Release; every listed image
            // slot has a quad. The tri count is divided by three to give triangles.
            if (SourceShape != null) {
                vertices += SourceShape.getVertexMax();
                triangles += SourceShape.getTriMax() / 3;
            }
            foreach (ImageSlot image in Images) {
                vertices += image.SourceQuad.getVertexMax();
                triangles += image.SourceQuad.getTriMax() / 3;
            }
            texts += Texts.Count;
        }
        #endregion


        #region Backend hooks
        /// <summary>The node's transform moved.</summary>
        internal virtual void OnTransformChanged() { }
        /// <summary>Opacity changed.</summary>
        internal virtual void OnOpacityChanged() { }
        /// <summary>Visible changed.</summary>
        internal virtual void OnVisibleChanged() { }

        /// <summary>Bring every handle the backend owns up to count before the ops are applied.</summary>
        protected virtual void BeforeRebuild() { }
        /// <summary>Everything is drawn; leave the handles in their final state.</summary>
        protected virtual void AfterRebuild() { }
        /// <summary>A new slot was just made at <paramref name="index"/>.</summary>
        protected virtual void OnImageSlotCreated(ImageSlot slot, int index) { }
        /// <summary>The slot switched textures.</summary>
        protected virtual void OnImageMaterialChanged(ImageSlot slot) { }
        /// <summary>The slot's source quad was baked again after <see cref="ImageSlot.SourceRect"/> changed.</summary>
        protected virtual void OnImageRebaked(ImageSlot slot) { }
        /// <summary>Destroy the shape's gob and renderer if the backend uses them.</summary>
        protected virtual void DestroyShapeObjects() { }
        /// <summary>Destroy a slot's gob and renderer if the backend uses them.</summary>
        protected virtual void DestroyImageObjects(ImageSlot slot) { }
        #endregion
    }

    /// <summary>
    /// Pairs a cached text entry with its position; the backend applies the position when it places
    /// the node, and the position is not baked into the text.
    /// </summary>
    internal class TextSlot {
        internal TextMeshCacheEntry Entry;

        /// <summary>
        /// The text's position in the node's own drawing plane.
        /// </summary>
        internal DrawPoint Position;
    }

    /// <summary>
    /// Holds one image's source quad, its shared material, and the texture that material was
    /// acquired for, which SetImage compares to decide whether to swap materials.
    /// </summary>
    internal class ImageSlot {
        internal MeshDrawer SourceQuad;
        internal Material Material;
        internal Texture2D Texture;

        /// <summary>
        /// Where the image lands, in the node's own pixel plane — left/bottom
        /// drawing coordinates, mapped through <see cref="DrawNodeGeometry.ToUnits"/>.
        /// </summary>
        internal DrawRect Destination;

        /// <summary>Source region in pixels of <see cref="Texture"/>; null means the whole texture.</summary>
        internal DrawRect? SourceRect;

        /// <summary>
        /// Packed colour, converted with C32.d2c into the quad's vertex colour during Bake.
        /// </summary>
        internal uint TintArgb;

        /// <summary>
        /// Rebuilds the quad from scratch: the four destination corners are converted to units, and
        /// the UVs cover the whole texture unless a source rect and texture are both set.
        /// </summary>
        internal void Bake() {
            SourceQuad.clear(false);
            SourceQuad.Col = C32.d2c(TintArgb);

            Vector3 bl = DrawNodeGeometry.ToUnits(new DrawPoint(Destination.Left, Destination.Bottom));
            Vector3 tl = DrawNodeGeometry.ToUnits(new DrawPoint(Destination.Left, Destination.Top));
            Vector3 tr = DrawNodeGeometry.ToUnits(new DrawPoint(Destination.Right, Destination.Top));
            Vector3 br = DrawNodeGeometry.ToUnits(new DrawPoint(Destination.Right, Destination.Bottom));

            float u0 = 0, v0 = 0, u1 = 1, v1 = 1;
            if (SourceRect.HasValue && Texture != null) {
                // The rect is in the texture's own pixel units; UVs are
                // fractions of the texture's size.
                DrawRect sourceRect = SourceRect.Value;
                // Sizes are floored at 1 so a zero-sized texture cannot divide by zero. For a 256
                // by 128 texture and a rect from (64, 0) to (128, 64), u runs from 0.25 to 0.5 and
                // v from 0 to 0.5.
                float texW = UnityEngine.Mathf.Max(1, Texture.width);
                float texH = UnityEngine.Mathf.Max(1, Texture.height);
                u0 = sourceRect.Left / texW;
                u1 = sourceRect.Right / texW;
                v0 = sourceRect.Bottom / texH;
                v1 = sourceRect.Top / texH;
            }

            // The two triangles index the corners in the order they are added below (bottom-left,
            // top-left, top-right, bottom-right) and together cover the rectangle.
            SourceQuad.Tri(0, 1, 2).Tri(0, 2, 3);
            SourceQuad.PosUv(bl.x, bl.y, u0, v0);
            SourceQuad.PosUv(tl.x, tl.y, u0, v1);
            SourceQuad.PosUv(tr.x, tr.y, u1, v1);
            SourceQuad.PosUv(br.x, br.y, u1, v0);
        }
    }
}
