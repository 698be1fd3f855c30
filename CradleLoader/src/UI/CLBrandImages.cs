/*
 * The loader's brand art as game images. No logo art ships with the loader, so Logo is a blank,
 * fully transparent placeholder of the logo's size, made once on first use and kept for the run.
 */
using UnityEngine;
using XX;

namespace CradleLoader.UI;

/// <summary>
/// Images that carry the CradleLoader brand.
/// </summary>
internal static class CLBrandImages
{
    private const int LogoSize = 72;

    private static MImage logo;

    /// <summary>The logo shown in the mod manager's header.</summary>
    internal static MImage Logo
    {
        get
        {
            if (logo == null)
            {
                var texture = new Texture2D(LogoSize, LogoSize, TextureFormat.RGBA32, false);
                // Kept out of the hierarchy and away from unused-asset unloading, like the
                // console's textures.
                texture.hideFlags = HideFlags.HideAndDontSave;
                texture.SetPixels32(new Color32[LogoSize * LogoSize]);
                texture.Apply();
                logo = new MImage(texture);
            }
            return logo;
        }
    }
}
