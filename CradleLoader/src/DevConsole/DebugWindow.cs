/*
 * Draws the debug window on each GUI event: Draw clamps the stored rectangle, hands DrawWindow to
 * GUI.Window, then keeps only the position it returns, because resizing changes the stored size
 * directly. Inside the window, the corner grip is handled first. Then, on Layout events only,
 * queued actions run and any requested tab switch or error change is applied, so every event in a
 * frame lays out the same controls. Tabs get Shown and Hidden calls whenever the visible tab
 * changes, and Closed hides the current tab and drops pending work. Keyboard ownership is read
 * from the focused control's name, which NameNext prefixes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CradleLoader.Loader;
using CradleLoader.Particles.Debugging;
using CradleLoader.AI.Debugging;

namespace CradleLoader.DevConsole
{
    internal static class DebugWindow
    {
        /// <summary>
        /// NameNext adds this prefix; any focused control whose name starts with it makes
        /// OwnsKeyboard true.
        /// </summary>
        private const string FieldPrefix = "cl_debug_";
        private const int WindowId = 1129071682;
        private const int Depth = -1999;
        private const float Margin = 8f;
        private const float TitleHeight = 22f;
        private const float GripSize = 16f;
        private const float TabWidth = 120f;
        private const float MinWidth = 420f;
        private const float MinHeight = 220f;

        /// <summary>
        /// Window rectangle in screen coordinates; HandleGrip changes its size, and Draw copies
        /// back only the position GUI.Window returns.
        /// </summary>
        private static Rect window;
        /// <summary>
        /// False until the first Draw, which then places the window with DefaultRect.
        /// </summary>
        private static bool placed;
        /// <summary>
        /// Control id that holds the mouse while the grip is dragged; zero when no resize is in
        /// progress.
        /// </summary>
        private static int gripControl;
        private static IDebugTab selected;
        /// <summary>
        /// Tab that last received Shown; SetVisible compares against it so Shown and Hidden fire
        /// once per change.
        /// </summary>
        private static IDebugTab visible;
        /// <summary>
        /// Tab clicked this frame, applied on the next Layout event so the set of controls does not
        /// change between Layout and the events that follow.
        /// </summary>
        private static IDebugTab pendingTab;
        /// <summary>
        /// Error set when a tab throws; it is copied into shownError only on Layout, for the same
        /// reason.
        /// </summary>
        private static string pendingError;
        private static string shownError;
        private static bool ownsKeyboard;
        private static Vector2 tabScroll;
        private static GUIStyle windowStyle;
        private static GUIStyle tabStyle;
        private static GUIStyle selectedTabStyle;

        internal static float Height { get { return window.height; } }
        internal static bool OwnsKeyboard { get { return ownsKeyboard; } }

        internal static void NameNext(string name) { GUI.SetNextControlName(FieldPrefix + name); }
        internal static void Later(Action action) { if (action != null) later.Add(action); }
        /// <summary>
        /// Hides the current tab and discards queued actions and a pending switch, so nothing
        /// queued while the window was open runs after it reopens.
        /// </summary>
        internal static void Closed() { SetVisible(null); later.Clear(); pendingTab = null; ownsKeyboard = false; }

        internal static void Draw()
        {
            EnsureStyles();
            if (!placed) { placed = true; window = DefaultRect(); }
            // Clamping before drawing keeps a screen resize from leaving the window off screen;
            // the second clamp bounds the dragged position and the grip resize.
            Clamp();
            // Lower GUI.depth values draw on top, so this keeps the window above GUI drawn at
            // higher depths.
            GUI.depth = Depth;
            var rect = GUI.Window(WindowId, window, DrawWindow, "Debug", windowStyle);
            // Only the position comes from GUI.Window; the size stays from the stored rectangle,
            // which HandleGrip may have changed during this call.
            window = new Rect(rect.x, rect.y, window.width, window.height);
            Clamp();
        }

        private static void DrawWindow(int id)
        {
            // Runs before any other control, so a mouse press on the grip becomes a resize instead
            // of reaching DragWindow or the tab content.
            HandleGrip();

            // IMGUI needs the same controls in the Layout pass and the later events of a frame, so
            // state that changes what is drawn changes only here.
            if (Event.current.type == EventType.Layout)
            {
                RunLater();
                // Switching tabs resets the scroll to the top and clears any error left by the
                // previous tab.
                if (pendingTab != null) { selected = pendingTab; tabScroll = Vector2.zero; pendingError = null; pendingTab = null; }
                // Falls back to the first available tab when none is selected or the selected one
                // stopped being available; selected stays null if no tab is available.
                if (selected == null || !selected.Available) selected = FirstAvailable();
                SetVisible(selected);
                shownError = pendingError;
            }

            GUILayout.BeginHorizontal(GUILayout.ExpandHeight(true));

            GUILayout.BeginVertical(GUILayout.Width(TabWidth), GUILayout.ExpandHeight(true));
            foreach (var tab in Tabs)
            {
                if (!tab.Available) continue;
                // Clicking the tab that is already selected does nothing; any other click only
                // records pendingTab.
                if (GUILayout.Button(tab.Title, tab == selected ? selectedTabStyle : tabStyle) && tab != selected)
                    pendingTab = tab;
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndVertical();

            GUILayout.BeginVertical(GUILayout.ExpandHeight(true));
            tabScroll = GUILayout.BeginScrollView(tabScroll, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
            if (selected == null)
                GUILayout.Label("No debug tab is available.");
            else if (shownError != null)
            {
                GUILayout.Label(shownError);
                // Clearing pendingError through Later means the next Layout copies null into
                // shownError, and the tab draws again.
                if (GUILayout.Button("Retry")) Later(() => pendingError = null);
            }
            else
            {
                // ExitGUIException is how IMGUI aborts a GUI pass, so it is rethrown; any other
                // exception becomes an error message shown in place of the tab.
                try { selected.Draw(); }
                catch (ExitGUIException) { throw; }
                catch (Exception e)
                {
                    // Only the first failure is reported, so a tab that throws on every event logs
                    // once until Retry clears the error.
                    if (pendingError == null)
                    {
                        pendingError = selected.Title + " tab failed: " + e.Message;
                        CLAPI.Errors.Report(e, "Drawing the " + selected.Title + " debug tab");
                    }
                }
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();

            GUILayout.EndHorizontal();

            // Called after the content so controls inside the window get mouse events first; only
            // the title strip starts a drag.
            GUI.DragWindow(new Rect(0, 0, window.width, TitleHeight));

            // Recomputed on every event from the focused control's name.
            ownsKeyboard = GUI.GetNameOfFocusedControl().StartsWith(FieldPrefix, StringComparison.Ordinal);
        }

        private static void HandleGrip()
        {
            var e = Event.current;
            // Grip rectangle in window-local coordinates: the bottom-right square of GripSize.
            var grip = new Rect(window.width - GripSize, window.height - GripSize, GripSize, GripSize);
            if (e.type == EventType.MouseDown && grip.Contains(e.mousePosition))
            {
                // Taking the hot control keeps drag and release events coming here even when the
                // mouse leaves the grip.
                gripControl = GUIUtility.GetControlID(FocusType.Passive);
                GUIUtility.hotControl = gripControl;
                e.Use();
            }
            else if (gripControl != 0 && GUIUtility.hotControl == gripControl)
            {
                if (e.type == EventType.MouseDrag)
                {
                    // The size grows by the mouse movement with no limit here; Clamp in Draw
                    // enforces the minimum and the screen bounds afterwards.
                    window.width += e.delta.x;
                    window.height += e.delta.y;
                    e.Use();
                }
                else if (e.type == EventType.MouseUp)
                {
                    GUIUtility.hotControl = 0;
                    gripControl = 0;
                    e.Use();
                }
            }
            GUI.Box(grip, GUIContent.none);
        }

        private static void RunLater()
        {
            if (later.Count == 0) return;
            // Copies the list and then clears it, so actions queued while these run wait for the
            // next Layout; Errors.Guard wraps each action separately.
            var due = later.ToArray();
            later.Clear();
            foreach (var action in due) CLAPI.Errors.Guard(action, "Running a debug window action");
        }

        private static void SetVisible(IDebugTab tab)
        {
            // Does nothing when the tab is unchanged; otherwise the old tab gets Hidden before the
            // new one gets Shown.
            if (visible == tab) return;
            var old = visible;
            visible = tab;
            if (old != null) CLAPI.Errors.Guard(old.Hidden, "Hiding the " + old.Title + " debug tab");
            if (tab != null) CLAPI.Errors.Guard(tab.Shown, "Showing the " + tab.Title + " debug tab");
        }

        private static IDebugTab FirstAvailable()
        {
            foreach (var tab in Tabs) if (tab.Available) return tab;
            return null;
        }

        private static Rect DefaultRect()
        {
            float top = ConsoleView.PanelHeight + Margin;
            // Example: on a 1920x1080 screen with a 300-pixel console panel, top is 308, giving a
            // rectangle at (8, 308) that is 1152 wide and 764 high.
            return new Rect(Margin, top, Mathf.Round(Screen.width * 0.6f), Screen.height - top - Margin);
        }

        private static void Clamp()
        {
            // Sizes are capped at the screen size minus the grip, and the minimum shrinks to that
            // cap on small screens: on a 400-pixel-wide screen maxW is 384, so the width becomes
            // 384 even though MinWidth is 420.
            float maxW = Math.Max(1f, Screen.width - GripSize);
            float maxH = Math.Max(1f, Screen.height - GripSize);
            window.width = Mathf.Clamp(window.width, Math.Min(MinWidth, maxW), maxW);
            window.height = Mathf.Clamp(window.height, Math.Min(MinHeight, maxH), maxH);
            // The position keeps the whole window on screen and is pinned to 0 when the window
            // fills the screen.
            window.x = Mathf.Clamp(window.x, 0f, Math.Max(0f, Screen.width - window.width));
            window.y = Mathf.Clamp(window.y, 0f, Math.Max(0f, Screen.height - window.height));
        }

        private static void EnsureStyles()
        {
            // Styles are built once, on the first Draw, because GUI.skin is only usable during GUI
            // calls.
            if (windowStyle != null) return;
            var background = ConsoleView.Solid(new Color(0.06f, 0.06f, 0.08f, 0.94f));
            // The top padding matches TitleHeight so content starts below the drag strip; using
            // one background for all four states keeps the window looking the same when focused.
            windowStyle = new GUIStyle(GUI.skin.window)
            {
                padding = new RectOffset(6, 6, 22, 6),
                border = new RectOffset()
            };
            windowStyle.normal.background = background; windowStyle.normal.textColor = Color.white;
            windowStyle.onNormal.background = background; windowStyle.onNormal.textColor = Color.white;
            windowStyle.focused.background = background; windowStyle.focused.textColor = Color.white;
            windowStyle.onFocused.background = background; windowStyle.onFocused.textColor = Color.white;

            tabStyle = new GUIStyle(GUI.skin.button) { alignment = TextAnchor.MiddleLeft };
            selectedTabStyle = new GUIStyle(tabStyle) { fontStyle = FontStyle.Bold };
            selectedTabStyle.normal.textColor = new Color(1f, 0.85f, 0.4f);
            selectedTabStyle.hover.textColor = new Color(1f, 0.85f, 0.4f);
        }

        /// <summary>
        /// The order here sets the order of the tab buttons and the order in which FirstAvailable
        /// searches.
        /// </summary>
        private static readonly IDebugTab[] Tabs =
        {
            new GameDebugTab(),
            new AddonsDebugTab(),
            new MagicDebugTab(),
            new AiDebugTab(),
            new CEffectDebugPage.Tab(),
            new CradleLoader.Map.Debugging.MapDebugPage.Tab(),
            new CraftingDebugTab(),
        };

        private static readonly List<Action> later = new List<Action>();
    }
}
