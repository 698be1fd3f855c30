/*
 * Stand-in for Unity's immediate-mode GUI (UnityEngine.IMGUIModule): GUI, GUILayout, GUIStyle,
 * GUISkin, GUIContent, GUIUtility, Event and TextEditor. Nothing is drawn and there is no layout:
 * controls keep their state, labels keep their text, boxes do nothing, and layout rectangles are
 * the sizes asked for. Once a frame (EngineLoop.GuiPass) OnGUI runs for each queued input event, each
 * preceded by a Layout pass, then for Layout and Repaint. Control ids, names and keyboard focus
 * work as callers expect; a focused TextField takes typed characters and Backspace.
 *
 * Hooks for the host and tests: Event.Enqueue / EnqueueKey / EnqueueText queue keyboard events
 * for the next frame, GUI.Click(text) makes the Button with that text report a click on the
 * next frame, and GUI.DrawnLabels holds the texts of the labels the last Repaint pass drew.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, Ignore = 11, Used = 12
    }

    [Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8 }

    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class ExitGUIException : Exception { }

    public class Event
    {
        private static readonly List<Event> queued = new List<Event>();

        public Event() { }
        public Event(Event other)
        {
            type = other.type; keyCode = other.keyCode; character = other.character; modifiers = other.modifiers;
            mousePosition = other.mousePosition; delta = other.delta; button = other.button; clickCount = other.clickCount;
            clickText = other.clickText;
        }

        /// <summary>The event being handled; null outside OnGUI.</summary>
        public static Event current { get; set; }

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool command => (modifiers & EventModifiers.Command) != 0;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;

        // The text of the Button a click made through GUI.Click is meant for.
        internal string clickText;

        public void Use() { type = EventType.Used; }

        /// <summary>Host/test hook: queues an event for the next frame's GUI passes.</summary>
        public static void Enqueue(Event e) { lock (queued) queued.Add(e); }

        /// <summary>Host/test hook: queues a KeyDown with a key code, a character or both.</summary>
        public static void EnqueueKey(KeyCode keyCode, char character = '\0', EventModifiers modifiers = EventModifiers.None)
        {
            Enqueue(new Event { type = EventType.KeyDown, keyCode = keyCode, character = character, modifiers = modifiers });
        }

        /// <summary>Host/test hook: queues one character KeyDown (no key code) for each character of the text.</summary>
        public static void EnqueueText(string text)
        {
            foreach (char c in text) EnqueueKey(KeyCode.None, c);
        }

        internal static List<Event> TakeQueued()
        {
            lock (queued) { var taken = queued.ToList(); queued.Clear(); return taken; }
        }
    }

    public class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }

        /// <summary>
        /// Returns a new empty content on each call, where Unity gives one shared instance.
        /// </summary>
        public static GUIContent none => new GUIContent("");
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
    }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() { return new RectOffset(left, right, top, bottom); }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() { return new GUIStyleState { background = background, textColor = textColor }; }
    }

    public class GUIStyle
    {
        private const int DefaultFontSize = 13;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            name = other.name;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            padding = other.padding.Copy(); margin = other.margin.Copy(); border = other.border.Copy(); overflow = other.overflow.Copy();
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; clipping = other.clipping; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }

        public static GUIStyle none => new GUIStyle();

        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }

        // There is no font: a line is 1.2 font sizes high and a character half a font size wide.
        public float lineHeight => Mathf.Round((fontSize > 0 ? fontSize : DefaultFontSize) * 1.2f);
        private float CharWidth => (fontSize > 0 ? fontSize : DefaultFontSize) * 0.5f;

        /// <summary>
        /// Wrapping counts characters, not words: with fontSize 10, width 50 and no padding, a
        /// character is 5 wide, so 10 fit a line, and a 25-character line takes (25+9)/10 = 3 lines
        /// of 12, giving 36, where Unity measures glyphs and breaks at words.
        /// </summary>
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            float inner = Mathf.Max(CharWidth, width - padding.horizontal);
            int perLine = Mathf.Max(1, (int)(inner / CharWidth));
            int lines = 0;
            foreach (var line in (content?.text ?? "").Split('\n'))
                lines += wordWrap ? Mathf.Max(1, (line.Length + perLine - 1) / perLine) : 1;
            return lines * lineHeight + padding.vertical;
        }

        public Vector2 CalcSize(GUIContent content)
        {
            var lines = (content?.text ?? "").Split('\n');
            float width = fixedWidth > 0f ? fixedWidth : lines.Max(l => l.Length) * CharWidth + padding.horizontal;
            float height = fixedHeight > 0f ? fixedHeight : lines.Length * lineHeight + padding.vertical;
            return new Vector2(width, height);
        }
    }

    /// <summary>
    /// Holds only five styles; Unity's skin also has toggle, text area, scroll view and other
    /// styles, none of which exist here.
    /// </summary>
    public sealed class GUISkin : Object
    {
        public GUIStyle box { get; set; } = new GUIStyle { name = "box", padding = new RectOffset(4, 4, 4, 4) };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true, padding = new RectOffset(2, 2, 1, 2) };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield", padding = new RectOffset(3, 3, 2, 2) };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window", padding = new RectOffset(8, 8, 18, 8) };
    }

    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, ExpandWidth, ExpandHeight }
        internal readonly Kind kind;
        internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    public class TextEditor
    {
        public string text { get; set; } = "";
        public int cursorIndex { get; set; }
        public int selectIndex { get; set; }
        public void MoveTextEnd() { cursorIndex = selectIndex = text.Length; }
    }

    public static class GUIUtility
    {
        private static readonly Dictionary<int, object> stateObjects = new Dictionary<int, object>();
        internal static readonly Dictionary<int, string> controlNames = new Dictionary<int, string>();
        private static int nextControlId;

        /// <summary>
        /// No control here sets it; Unity's Button takes it on MouseDown.
        /// </summary>
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        /// <summary>The clipboard; kept as a plain string.</summary>
        public static string systemCopyBuffer { get; set; } = "";

        public static int GetControlID(FocusType focus)
        {
            int id = ++nextControlId;
            GUI.NameControl(id);
            return id;
        }
        /// <summary>
        /// The hint is ignored, so an id depends only on the order of GetControlID calls within a
        /// pass, while Unity also uses the hint.
        /// </summary>
        public static int GetControlID(int hint, FocusType focus) { return GetControlID(focus); }

        public static object GetStateObject(Type t, int controlID)
        {
            if (!stateObjects.TryGetValue(controlID, out var state) || state == null || state.GetType() != t)
                stateObjects[controlID] = state = Activator.CreateInstance(t);
            return state;
        }

        // One frame of IMGUI: each queued event after a Layout pass, then Layout and Repaint.
        internal static void RunFrame()
        {
            foreach (var e in Event.TakeQueued())
            {
                Pass(new Event { type = EventType.Layout });
                Pass(e);
            }
            Pass(new Event { type = EventType.Layout });
            Pass(new Event { type = EventType.Repaint });
        }

        private static void Pass(Event e)
        {
            nextControlId = 0;
            if (e.type == EventType.Repaint) GUI.drawnLabels.Clear();
            GUI.BeginPass();
            Event.current = e;
            try { EngineLoop.SendOnGUI(); }
            finally { Event.current = null; }
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static string nextControlName;
        private static string pendingFocus;
        private static GUISkin skin_;

        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static GUISkin skin { get => skin_ ??= new GUISkin { name = "DefaultSkin" }; set => skin_ = value; }

        internal static void BeginPass() { enabled = true; changed = false; nextControlName = null; }

        // Gives a new control the name set by SetNextControlName, or none.
        internal static void NameControl(int id)
        {
            if (nextControlName != null) GUIUtility.controlNames[id] = nextControlName;
            else GUIUtility.controlNames.Remove(id);
            if (nextControlName != null && nextControlName == pendingFocus) { GUIUtility.keyboardControl = id; pendingFocus = null; }
            nextControlName = null;
        }

        public static void SetNextControlName(string name) { nextControlName = name; }
        public static string GetNameOfFocusedControl()
        {
            return GUIUtility.controlNames.TryGetValue(GUIUtility.keyboardControl, out var name) ? name : "";
        }
        public static void FocusControl(string name)
        {
            var named = GUIUtility.controlNames.FirstOrDefault(p => p.Value == name);
            if (named.Value != null) GUIUtility.keyboardControl = named.Key;
            else pendingFocus = name;
        }

        /// <summary>Host/test hook: the next frame, the Button showing this text reports a click.</summary>
        public static void Click(string buttonText)
        {
            Event.Enqueue(new Event { type = EventType.MouseUp, clickText = buttonText ?? "" });
        }

        /// <summary>Host/test hook: the texts of the labels drawn in the last Repaint pass, in order.</summary>
        public static IReadOnlyList<string> DrawnLabels => drawnLabels;
        internal static readonly List<string> drawnLabels = new List<string>();
        internal static void DrawLabel(string text) { if (Event.current?.type == EventType.Repaint) drawnLabels.Add(text ?? ""); }

        public static void Label(Rect position, string text) { DrawLabel(text); }
        public static void Label(Rect position, string text, GUIStyle style) { DrawLabel(text); }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { DrawLabel(content?.text); }
        /// <summary>
        /// Boxes draw nothing and their text is not added to DrawnLabels, though a Unity box shows
        /// its text.
        /// </summary>
        public static void Box(Rect position, string text) { }
        public static void Box(Rect position, GUIContent content) { }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { }

        public static bool Button(Rect position, string text) { return Button(position, new GUIContent(text), skin.button); }
        public static bool Button(Rect position, string text, GUIStyle style) { return Button(position, new GUIContent(text), style); }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { return DoButton(content?.text); }

        internal static bool DoButton(string text)
        {
            GUIUtility.GetControlID(FocusType.Passive);
            var e = Event.current;
            // Clicks come only from GUI.Click: the rectangle and mouse position are never tested,
            // so a queued MouseUp without click text never presses a button, while Unity presses
            // the button after a MouseDown and MouseUp inside it.
            if (e == null || e.type != EventType.MouseUp || e.clickText == null || !enabled || e.clickText != (text ?? "")) return false;
            e.Use();
            changed = true;
            return true;
        }

        public static string TextField(Rect position, string text) { return DoTextField(text, -1); }
        public static string TextField(Rect position, string text, GUIStyle style) { return DoTextField(text, -1); }
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) { return DoTextField(text, maxLength); }

        // A focused field edits its text with KeyDown events: characters are inserted at the
        // caret, Backspace and Delete remove one, Home/End and the arrows move the caret.
        internal static string DoTextField(string text, int maxLength)
        {
            text ??= "";
            // A field gets focus only through GUI.FocusControl or by setting keyboardControl;
            // unlike Unity, clicking it does not focus it.
            int id = GUIUtility.GetControlID(FocusType.Keyboard);
            var editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), id);
            if (editor.text != text) { editor.text = text; editor.cursorIndex = editor.selectIndex = Mathf.Min(editor.cursorIndex, text.Length); }
            var e = Event.current;
            if (e == null || e.type != EventType.KeyDown || GUIUtility.keyboardControl != id || !enabled) return text;
            int caret = Mathf.Clamp(editor.cursorIndex, 0, text.Length);
            string edited = text;
            switch (e.keyCode)
            {
                case KeyCode.Backspace: if (caret > 0) { edited = text.Remove(caret - 1, 1); caret--; } break;
                case KeyCode.Delete: if (caret < text.Length) edited = text.Remove(caret, 1); break;
                case KeyCode.LeftArrow: caret = Mathf.Max(0, caret - 1); break;
                case KeyCode.RightArrow: caret = Mathf.Min(text.Length, caret + 1); break;
                case KeyCode.Home: caret = 0; break;
                case KeyCode.End: caret = text.Length; break;
                default:
                    if (e.character == '\0' || char.IsControl(e.character) || (maxLength >= 0 && text.Length >= maxLength)) return text;
                    edited = text.Insert(caret, e.character.ToString());
                    caret++;
                    break;
            }
            e.Use();
            editor.text = edited;
            // There is no selection: selectIndex always follows the caret, modifiers are ignored
            // so Shift with an arrow only moves it, and no copy, paste or select-all keys are
            // handled, unlike Unity.
            editor.cursorIndex = editor.selectIndex = caret;
            if (edited != text) changed = true;
            return edited;
        }

        /// <summary>
        /// The position is returned unchanged: unlike Unity, no scroll bars or wheel events move
        /// it.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) { return scrollPosition; }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) { return scrollPosition; }
        public static void EndScrollView() { }

        // Windows run their function at once, inside the caller's pass.
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) { return Window(id, clientRect, func, text, skin.window); }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            func(id);
            return clientRect;
        }
        /// <summary>
        /// Not modal: unlike Unity's ModalWindow, other controls in the same pass still get the
        /// event.
        /// </summary>
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text) { return Window(id, clientRect, func, text); }
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) { return Window(id, clientRect, func, text, style); }
        /// <summary>
        /// Both do nothing, so a window's rectangle never moves; Unity lets the user drag it.
        /// </summary>
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(GUILayoutOption.Kind.Width, width); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(GUILayoutOption.Kind.Height, height); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f); }
        public static GUILayoutOption ExpandHeight(bool expand) { return new GUILayoutOption(GUILayoutOption.Kind.ExpandHeight, expand ? 1f : 0f); }

        /// <summary>
        /// Each GUILayout control here ignores its style and layout options; only
        /// GUILayoutUtility.GetRect reads Width and Height options.
        /// </summary>
        public static void Label(string text, params GUILayoutOption[] options) { GUI.DrawLabel(text); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.DrawLabel(text); }
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { GUI.DrawLabel(content?.text); }

        public static bool Button(string text, params GUILayoutOption[] options) { return GUI.DoButton(text); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.DoButton(text); }
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { return GUI.DoButton(content?.text); }

        public static string TextField(string text, params GUILayoutOption[] options) { return GUI.DoTextField(text, -1); }
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.DoTextField(text, -1); }
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) { return GUI.DoTextField(text, maxLength); }

        /// <summary>
        /// These do nothing: nothing is laid out, so spacing and groups have no effect, unlike
        /// Unity.
        /// </summary>
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }
    }

    public static class GUILayoutUtility
    {
        // No layout is done: the rectangle has the asked size (or a fixed Width/Height option) at the origin.
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            foreach (var option in options)
            {
                if (option.kind == GUILayoutOption.Kind.Width) width = option.value;
                else if (option.kind == GUILayoutOption.Kind.Height) height = option.value;
            }
            return new Rect(0f, 0f, width, height);
        }
    }
}
