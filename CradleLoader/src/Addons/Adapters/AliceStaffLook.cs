/*
 * Builds a custom staff's layers by copying the default staff's layer structure and cutting each
 * of its first twelve images from a cell of the staff's own sheet. The sheet must be exactly 411
 * by 188 pixels, divided into 3 columns and 4 rows. Cells are numbered across all default layer
 * streams in order. Each cut image is remembered against the default image it replaces, and a
 * patch on the cane collider's BaseImg setter swaps that default image back in. Layers are cached
 * per staff and rebuilt only when the look's texture or the default staff's layers change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using System.Reflection;
using nel;
using XX;
using UnityEngine;
using PixelLiner;

namespace CradleLoader.Addons.Adapters
{
    /// <summary>
    /// Custom staff look: the default staff's layers, with their images cut
    /// out of a 3 by 4 grid on the staff's own sheet.
    /// </summary>
    internal static class AliceStaffLook
    {
        /// <summary>
        /// These sizes make each cell 411 / 3 = 137 pixels wide and 188 / 4 = 47 pixels high.
        /// </summary>
        private const int SheetWidth = 411;
        private const int SheetHeight = 188;

        /// <summary>
        /// Per staff: the look source and the layers built from it (rebuilt
        /// when the texture or the default layers change).
        /// </summary>
        private sealed class Entry
        {
            public Func<MImage> Look;
            public Texture2D Texture;
            public PixelLiner.PxlLayer[][] Source;
            public PixelLiner.PxlLayer[][] Layers;
            /// <summary>
            /// The last texture refused for its size. It is not checked again unless the look
            /// returns a different texture.
            /// </summary>
            public Texture2D Rejected;
            public bool Warned;
            /// <summary>
            /// Set once the look function throws. From then on the staff always falls back to the
            /// default look.
            /// </summary>
            public bool Failed;
        }

        /// <summary>
        /// Cut images get their texture through this non-public field. If the field is not found,
        /// Layers returns null and reports the problem only once.
        /// </summary>
        private static readonly FieldInfo ImageTexture =
            typeof(PixelLiner.PxlImage).GetField("I", BindingFlags.Instance | BindingFlags.NonPublic);
        private static bool missingFieldReported;

        private static readonly Dictionary<CaneManager.CaneItem, Entry> entries =
            new Dictionary<CaneManager.CaneItem, Entry>();

        /// <summary>
        /// Cut images -> the default image each one replaces.
        /// </summary>
        private static readonly ConditionalWeakTable<PixelLiner.PxlImage, PixelLiner.PxlImage> DefaultImages =
            new ConditionalWeakTable<PixelLiner.PxlImage, PixelLiner.PxlImage>();

        internal static void Set(CaneManager.CaneItem cane, Func<MImage> look)
        {
            if (look == null)
            {
                entries.Remove(cane);
                return;
            }
            // A new entry drops any cached layers, so the next call to Layers builds from the new
            // look.
            entries[cane] = new Entry { Look = look };
        }

        /// <summary>See AliceStaffAdapter.Unregister.</summary>
        internal static void Remove(CaneManager.CaneItem cane)
        {
            if (cane != null) entries.Remove(cane);
        }

        internal static bool HasCustomLook(CaneManager.CaneItem cane)
        {
            return cane != null && entries.ContainsKey(cane);
        }

        /// <summary>
        /// The cane's layers cut from its look. Null when there is nothing to
        /// build from (no custom look, no default layers, no texture), the
        /// look could not be read, the sheet is not 411 by 188, or the image
        /// field cannot be found.
        /// </summary>
        internal static PixelLiner.PxlLayer[][] Layers(CaneManager.CaneItem cane)
        {
            Entry entry;
            if (cane == null || !entries.TryGetValue(cane, out entry) || entry.Failed) return null;
            PixelLiner.PxlLayer[][] defaults = CaneManager.DefaultCane?.AAImg;
            if (defaults == null) return null;
            Texture2D tex;
            // The look is asked for its texture on every call. Caching below is keyed on the
            // texture object and the default layer array, both compared by reference.
            try { tex = entry.Look()?.Tx as Texture2D; }
            catch (Exception e) { entry.Failed = true; AddonDiagnostics.Report(e, "reading the look of staff " + cane.key); return null; }
            if (tex == null) return null;
            if (tex == entry.Texture && defaults == entry.Source) return entry.Layers;
            if (tex == entry.Rejected) return null;
            if (tex.width != SheetWidth || tex.height != SheetHeight)
            {
                // A sheet of another size is rejected rather than cut with
                // the wrong cell size.
                entry.Rejected = tex;
                if (!entry.Warned)
                {
                    entry.Warned = true;
                    Plugin.Logger.LogWarning("[CradleLoader.Addons] The look of staff " + cane.key
                        + " is " + tex.width + "x" + tex.height
                        + "; it must be " + SheetWidth + "x" + SheetHeight
                        + " (the staff template). Using the default look.");
                }
                return null;
            }
            if (ImageTexture == null)
            {
                if (!missingFieldReported)
                {
                    missingFieldReported = true;
                    AddonDiagnostics.Report(new MissingFieldException(typeof(PixelLiner.PxlImage).FullName, "I"), "building the look of staff " + cane.key);
                }
                return null;
            }
            // Point filtering keeps samples near a cell's edge from blending with the next cell.
            tex.filterMode = FilterMode.Point;
            entry.Layers = Build(defaults, tex);
            entry.Texture = tex;
            entry.Source = defaults;
            return entry.Layers;
        }

        private static PixelLiner.PxlLayer[][] Build(PixelLiner.PxlLayer[][] defaults, Texture2D tex)
        {
            var look = new PixelLiner.PxlLayer[defaults.Length][];
            int index = 0;
            // The cell index runs across all streams in order. Null streams stay null in the
            // result and do not use up an index.
            for (int s = 0; s < defaults.Length; s++)
            {
                PixelLiner.PxlLayer[] stream = defaults[s];
                if (stream == null) continue;
                look[s] = new PixelLiner.PxlLayer[stream.Length];
                for (int f = 0; f < stream.Length; f++)
                    look[s][f] = CutLayer(stream[f], index++, tex);
            }
            return look;
        }

        private static PixelLiner.PxlLayer CutLayer(PixelLiner.PxlLayer dl, int index, Texture2D tex)
        {
            // only the first twelve layers get a cell; the rest keep their own image
            if (dl == null || dl.Img == null || index >= 12) return dl;
            // the layer keeps its image's size, padded evenly towards its cell's size
            int w = dl.Img.width, h = dl.Img.height;
            // For a 100 by 40 image: the padding is 37 by 7, halved to 18 by 3, giving a 136 by 46
            // cell. An odd padding leaves one spare pixel, so the cut stays centred and never
            // exceeds the 137 by 47 cell.
            int cw = SheetWidth / 3, ch = SheetHeight / 4;
            int ox = cw - w, oy = ch - h;
            if (ox < 0 || oy < 0) return dl; // the image does not fit in a cell
            int px = ox / 2, py = oy / 2;
            int cellW = w + 2 * px, cellH = h + 2 * py;
            // For index 4 the cell starts at column 1 and row 1, which is pixel (137, 47).
            int cellX = index % 3 * cw, cellY = index / 3 * ch;
            PixelLiner.PxlImage img = new PixelLiner.PxlImage(dl.Img.pChar, default(PixelLiner.PxlImage.PxlImageId));
            ImageTexture.SetValue(img, tex);
            DefaultImages.Add(img, dl.Img);
            float iw = SheetWidth, ih = SheetHeight;
            // UV rows count up from the bottom, so the top-down cellY is flipped. For index 4 with
            // the 46-pixel height, v starts at (188 - 93) / 188.
            img.RectIUv = new Rect(cellX / iw, (ih - (cellY + cellH)) / ih, cellW / iw, cellH / ih);
            img.width = cellW;
            img.height = cellH;
            // Only the image changes. Name, alpha, position, scale and rotation are copied from
            // the default layer, so the cut layer moves exactly like the stock one.
            return new PixelLiner.PxlLayer(dl.pFrm) { name = dl.name, alpha = dl.alpha, x = dl.x, y = dl.y, zmx = dl.zmx, zmy = dl.zmy, rotR = dl.rotR, Img = img };
        }

        /// <summary>
        /// Collision is measured from the original staff image. Only an image
        /// this mod actually replaced is translated back; anything else passes
        /// through untouched.
        /// </summary>
        internal static PixelLiner.PxlImage ColliderImageOf(PixelLiner.PxlImage image)
        {
            if (image == null) return null;
            PixelLiner.PxlImage original;
            return DefaultImages.TryGetValue(image, out original) ? original : image;
        }

        /// <summary>Builds the cane collider from the default image a cut image replaced.</summary>
        [HarmonyPatch(typeof(nel.M2MvColliderCreatorNoelCane), "BaseImg", MethodType.Setter)]
        private static class Patch_M2MvColliderCreatorNoelCane_SetBaseImg_Addons
        {
            [HarmonyPrefix]
            private static void Prefix(ref PixelLiner.PxlImage value)
            {
                // The collider is always built from the default staff's image, so a custom picture
                // never changes the staff's collision shape.
                value = ColliderImageOf(value);
            }
        }
    }
}
