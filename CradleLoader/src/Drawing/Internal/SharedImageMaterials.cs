/*
 * Shares one material per texture among image slots and counts the references to it. Acquire
 * creates the material on first use and counts every call. Each Acquire must be matched by one
 * Release with the same texture, and the material is destroyed when its last reference goes.
 */
using System.Collections.Generic;
using UnityEngine;
using XX;

namespace CradleLoader.Drawing.Internal {
    /// <summary>
    /// Materials for texture drawers, shared by texture and reference counted.
    /// Every image is drawn with the normal blend, so the texture alone decides
    /// the material.
    ///
    /// Being static, the cache outlives every backend; drawings recreated with
    /// the same texture therefore resolve to the same material while it is
    /// still referenced.
    /// </summary>
    internal static class SharedImageMaterials {
        private sealed class Entry {
            internal Material Material;
            internal int RefCount;
        }

        private static readonly Dictionary<Texture, Entry> entries = new Dictionary<Texture, Entry>();

        internal static Material Acquire(Texture texture) {
            Entry entry;
            // A miss builds a normal-blend image material and sets the texture as its _MainTex.
            if (!entries.TryGetValue(texture, out entry)) {
                Material material = MTRX.newMtr(MTRX.blend2ShaderImg(BLEND.NORMAL));
                material.SetTexture("_MainTex", texture);
                entry = new Entry {Material = material};
                entries[texture] = entry;
            }
            entry.RefCount++;
            return entry.Material;
        }

        /// <param name="texture">The texture that decided the material; null and misses are ignored.</param>
        internal static void Release(Texture texture) {
            Entry entry;
            if (texture == null || !entries.TryGetValue(texture, out entry)) {
                return;
            }
            // Two acquires followed by two releases leave the count at 1 and then 0; only the
            // second release removes and destroys the material.
            if (--entry.RefCount > 0) {
                return;
            }
            entries.Remove(texture);
            if (entry.Material != null) {
                Object.Destroy(entry.Material);
            }
        }
    }
}
