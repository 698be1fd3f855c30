/*
 * Stand-in for UnityEngine.Screen and UnityEngine.Cursor: the window size (1920x1080 unless the
 * host sets width/height or calls SetResolution) and the cursor state, kept as plain values.
 */
namespace UnityEngine
{
    public static class Screen
    {
        /// <summary>Settable by the host and tests.</summary>
        public static int width { get; set; } = 1920;
        /// <summary>Settable by the host and tests.</summary>
        public static int height { get; set; } = 1080;
        public static bool fullScreen { get; set; }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}
