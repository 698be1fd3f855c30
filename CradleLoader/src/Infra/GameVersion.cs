/*
 * Compares the game's running version with one stamped into this assembly at build time, and on a
 * mismatch shows a blocking notice. Check must run first: it sets Blocked and builds both message
 * texts. GameVersionNotice calls DrawNotice on every OnGUI pass, which opens a modal window drawn
 * by DrawWindow until the player picks Continue, after which the component removes itself. Blocked
 * and dismissed are static and never reset.
 */
using System.Reflection;
using UnityEngine;

namespace CradleLoader.Infra
{
    /// <summary>
    /// Detects one whole-loader condition: the running AliceInCradle version differs from the one the loader was compiled against, and shows a modal notice drawn with OnGUI that lets the player quit or continue.
    /// </summary>
    internal static class GameVersionGuard
    {
        /// <summary>
        /// Key looked up among the assembly's AssemblyMetadata attributes by ReadBuiltFor.
        /// </summary>
        private const string MetadataKey = "AicGameVersion";

        /// <summary>
        /// The version recorded when this assembly was built; null for an unstamped build.
        ///
        /// Uses the AssemblyMetadata attribute rather than the informational version, which is reserved for CradleLoader's own product version.
        /// </summary>
        internal static string BuiltFor { get; } = ReadBuiltFor();

        /// <summary>
        /// Application.version of the running game, or null if it cannot be read.
        /// </summary>
        internal static string Running
        {
            get
            {
                try
                {
                    return Application.version;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// The running game's version, falling back to the version this assembly was built for; null when neither is known.
        /// </summary>
        internal static string Current
        {
            get
            {
                // The null-coalescing operator replaces only null: with Running null and BuiltFor
                // "1.2" the result is "1.2", but an empty Running stays empty and is then turned
                // into null.
                string running = Running ?? BuiltFor;
                return string.IsNullOrEmpty(running) ? null : running;
            }
        }

        internal static bool Blocked { get; private set; }
        internal static bool NoticeDismissed => dismissed;

        private static string problemZh;
        private static string problemEn;
        private static bool dismissed;
        private static GUIStyle textStyle;

        /// <summary>
        /// Returns the log message for the whole-loader-stopped error, or null when the versions agree (or either is unreadable).
        /// </summary>
        internal static string Check()
        {
            string built = BuiltFor;
            string running = Running;
            // When either side is empty no comparison happens and Blocked is left unchanged.
            if (string.IsNullOrEmpty(built) || string.IsNullOrEmpty(running))
            {
                return null;
            }
            // Ordinal and case-insensitive: "1.0a" matches "1.0A", but "1.0" and "1.0.0" count as
            // a mismatch.
            if (string.Equals(built, running, System.StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // Blocked is set only here and nothing clears it, so the mismatch holds for the whole
            // session.
            Blocked = true;
            problemZh = "这份摇篮模组（CradleLoader）是为 AliceInCradle " + built + " 编译的，当前游戏版本是 " + running + "，两者不兼容。" +
                "\n请安装与游戏版本对应的摇篮模组。本次启动不会加载摇篮模组，依赖它的模组也可能无法正常工作。";
            problemEn = "This CradleLoader build targets AliceInCradle " + built + ", but the running game is " + running + ".\n" +
                "Please install the CradleLoader build for your game version. CradleLoader will not load this session, and mods that depend on it may not work.";
            return "Game version mismatch: built for " + built + ", running " + running + ". CradleLoader will not load.";
        }

        /// <summary>
        /// Called from OnGUI; draws the notice as a modal window while blocked and not yet dismissed.
        /// </summary>
        internal static void DrawNotice()
        {
            if (!Blocked || dismissed)
            {
                return;
            }
            // Caps the window at 720 by 320 with at least 20 pixels of margin on each side: on a
            // 1280 by 720 screen it is 720 by 320 at (280, 200); on a 600-pixel-wide screen it is
            // 560 wide at x 20.
            float width = Mathf.Min(720f, Screen.width - 40f);
            float height = Mathf.Min(320f, Screen.height - 40f);
            Rect area = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
            // A modal window blocks input to other immediate-mode GUI controls while shown, and
            // DrawWindow fills it.
            GUI.ModalWindow(0x434c4756, area, DrawWindow, "CradleLoader");
        }

        private static void DrawWindow(int id)
        {
            // Created lazily here because GUI.skin can only be used inside OnGUI.
            if (textStyle == null)
            {
                textStyle = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = 16 };
            }
            GUILayout.Space(8f);
            GUILayout.Label(problemZh, textStyle);
            GUILayout.Space(8f);
            GUILayout.Label(problemEn, textStyle);
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            // GUILayout.Button returns true on the GUI pass that handles the click.
            if (GUILayout.Button("退出游戏 / Quit", GUILayout.Height(32f)))
            {
                Application.Quit();
            }
            if (GUILayout.Button("不加载摇篮模组继续 / Continue without CradleLoader", GUILayout.Height(32f)))
            {
                // From the next pass DrawNotice returns early, and GameVersionNotice sees
                // NoticeDismissed and destroys itself.
                dismissed = true;
            }
            GUILayout.EndHorizontal();
        }

        private static string ReadBuiltFor()
        {
            try
            {
                // The first attribute with a matching key wins; any exception while reading
                // attributes leaves the result null.
                foreach (AssemblyMetadataAttribute metadata in typeof(GameVersionGuard).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
                {
                    if (metadata.Key == MetadataKey)
                    {
                        return metadata.Value;
                    }
                }
            }
            catch
            {
            }
            return null;
        }
    }

    /// <summary>
    /// A MonoBehaviour that draws the notice and destroys itself once the notice is dismissed.
    /// </summary>
    internal sealed class GameVersionNotice : MonoBehaviour
    {
        /// <summary>
        /// OnGUI can run several times a frame; Destroy(this) removes only this component, not its
        /// GameObject, and takes effect at the end of the frame.
        /// </summary>
        private void OnGUI()
        {
            GameVersionGuard.DrawNotice();
            if (GameVersionGuard.NoticeDismissed)
            {
                Destroy(this);
            }
        }
    }
}
