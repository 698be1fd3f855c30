/*
 * A tab of the debug window. The window lists the available tabs as buttons, tells a tab when it
 * becomes the visible one and when it stops being it, and has the visible tab draw its content
 * with GUILayout on every GUI event.
 */
namespace CradleLoader.DevConsole
{
    internal interface IDebugTab
    {
        /// <summary>The tab button's text.</summary>
        string Title { get; }

        /// <summary>Whether the tab is offered now.</summary>
        bool Available { get; }

        /// <summary>Called when the tab becomes the visible one.</summary>
        void Shown();

        /// <summary>Called when another tab replaces it or the window closes.</summary>
        void Hidden();

        /// <summary>Draws the tab's content.</summary>
        void Draw();
    }
}
