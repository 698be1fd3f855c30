/*
 * Owns one text object: a child GameObject with a TextRenderer, created at construction under the
 * given parent and on the given layer. UpdateContent applies style and text and redraws only when
 * either differs from what was last drawn. Dispose destroys the object, and IsDisposed is true
 * from then on.
 */
using UnityEngine;
using XX;

namespace CradleLoader.Drawing.Internal {
    /// <summary>
    /// One rendered text: a gob, its TextRenderer, and the last content it was
    /// drawn with. <see cref="UpdateContent"/> skips the redraw when the
    /// content and style are unchanged.
    /// </summary>
    internal sealed class TextMeshCacheEntry {
        /// <summary>
        /// Also sets use_valotile at construction, and an entry made not visible is forced off
        /// again after every redraw.
        /// </summary>
        private readonly bool visible;
        private string lastText;
        private TextStyle lastStyle;

        internal TextMeshCacheEntry(GameObject parent, int layer, string debugName, bool visible) {
            this.visible = visible;
            Host = new GameObject(debugName);
            Host.transform.SetParent(parent.transform, false);
            Host.layer = layer;
            Renderer = Host.AddComponent<TextRenderer>();
            Renderer.use_valotile = visible;
        }

        internal GameObject Host {
            get; private set;
        }

        internal TextRenderer Renderer {
            get; private set;
        }

        internal bool IsDisposed {
            get { return Host == null; }
        }

        internal void UpdateContent(string text, TextStyle style) {
            if (text == lastText && style.Equals(lastStyle)) {
                return;
            }
            TextRendererStyle.Apply(Renderer, style);
            Renderer.Txt(text);
            // Redraw rebuilds the text's mesh.
            Renderer.Redraw(true);
            lastText = text;
            // The style is stored as a clone, so the next comparison is against the style as it
            // was drawn rather than an object the caller may keep changing.
            lastStyle = style.Clone();

            // An entry that is not to be shown keeps its mesh renderer and gob off.
            if (!visible) {
                MeshRenderer mr = Renderer.getMeshRenderer();
                if (mr != null) {
                    mr.enabled = false;
                }
                Host.SetActive(false);
            }
        }

        /// <summary>Destroy the gob and drop the references to it and its renderer.</summary>
        internal void Dispose() {
            // Once Host is null, further calls only clear the already-null fields.
            if (Host != null) {
                Object.Destroy(Host);
            }
            Host = null;
            Renderer = null;
        }
    }
}
