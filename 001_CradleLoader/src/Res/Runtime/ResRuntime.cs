/*
 * Start-up of Res. Init makes the shared placeholder texture, the one named CLRes_Placeholder,
 * which stands wherever an image was asked for but could not be loaded; readers such as
 * AliceIconAtlas treat that name as "not loaded".
 */
using UnityEngine;

namespace CradleLoader.Res.Runtime
{
    internal static class ResRuntime
    {
        internal const string PlaceholderName = "CLRes_Placeholder";

        /// <summary>A 1x1 texture named <see cref="PlaceholderName"/>; null before Init.</summary>
        internal static Texture2D Placeholder { get; private set; }

        internal static void Init()
        {
            if (Placeholder == null)
                Placeholder = new Texture2D(1, 1, TextureFormat.RGBA32, false, false) { name = PlaceholderName };
        }
    }
}
