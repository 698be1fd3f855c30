/*
 * Holds the fixed Z values that order CradleLoader's UI layers and maps each screen draw plane to
 * its back Z.
 */
using System;
using CradleLoader.Drawing;

namespace CradleLoader.Infra
{
    /// <summary>Z depths and lifts used to order CradleLoader's UI layers.</summary>
    internal static class UiDepth
    {
        /// <summary>
        /// The four absolute Z values sort as Overlay -0.8, Window -0.5, Hud -0.3, Background
        /// -0.05.
        /// </summary>
        internal const float Window = -0.5f;
        internal const float ScreenBackground = -0.05f;
        internal const float ScreenHud = -0.3f;
        internal const float ScreenOverlay = -0.8f;
        internal const float ScreenPlaneDepth = 0.05f;
        internal const float PinnedSurfaceDepth = 0.001f;
        internal const float CuiDialogLift = 0.25f;
        internal const float CustomControlLift = 0.002f;

        /// <summary>The back Z of a screen draw plane.</summary>
        internal static float ScreenPlaneBackZ(DrawPlane plane)
        {
            switch (plane)
            {
                case DrawPlane.Background:
                    return ScreenBackground;
                case DrawPlane.Hud:
                    return ScreenHud;
                case DrawPlane.Overlay:
                    return ScreenOverlay;
                // Any DrawPlane value besides these three throws instead of receiving a fallback
                // Z.
                default:
                    throw new NotSupportedException($"{plane} is not a valid Screen plane.");
            }
        }
    }
}
