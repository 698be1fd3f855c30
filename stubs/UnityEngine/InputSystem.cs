/*
 * Stand-in for Unity's Input System package (UnityEngine.InputSystem): the Key enum, the keyboard
 * device with its key controls, and InputAction with keyboard bindings. There is no device: the
 * host and tests press and release keys with Keyboard.current.Press(key) / Release(key). A press
 * sets the key's state at once and fires "performed" on each enabled action bound to the key; the
 * "this frame" flags last until the end of the frame (EngineLoop.GuiPass).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// This enum leaves out keys that Unity's Key enum has, such as the meta keys, so numeric
    /// values differ from Unity's. Here Escape is 57, while Unity numbers it 60.
    /// </summary>
    public enum Key
    {
        None = 0, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public abstract class InputControl
    {
        public InputDevice device { get; internal set; }
        public string name { get; internal set; }
        public override string ToString() { return name; }
    }

    public abstract class InputDevice : InputControl { }

    public class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public Keyboard()
        {
            name = "Keyboard";
            device = this;
            foreach (Key key in Enum.GetValues(typeof(Key)))
                if (key != Key.None) keys[key] = new KeyControl(this, key);
            anyKey = new ButtonControl(this, "anyKey");
            shiftKey = new ButtonControl(this, "shift");
            ctrlKey = new ButtonControl(this, "ctrl");
            altKey = new ButtonControl(this, "alt");
        }

        /// <summary>The keyboard in use; the host may replace it or set it to null.</summary>
        public static Keyboard current { get; set; } = new Keyboard();

        public KeyControl this[Key key] => keys[key];
        public ButtonControl anyKey { get; }
        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }

        /// <summary>Host/test hook: the key goes down; bound enabled actions get "performed".</summary>
        public void Press(Key key)
        {
            var control = keys[key];
            if (control.isPressed) return;
            control.Set(true);
            Combine();
            InputAction.KeyPressed(this, control);
        }

        /// <summary>Host/test hook: the key comes up.</summary>
        public void Release(Key key)
        {
            var control = keys[key];
            if (!control.isPressed) return;
            control.Set(false);
            Combine();
        }

        private void Combine()
        {
            anyKey.Set(keys.Values.Any(k => k.isPressed));
            shiftKey.Set(keys[Key.LeftShift].isPressed || keys[Key.RightShift].isPressed);
            ctrlKey.Set(keys[Key.LeftCtrl].isPressed || keys[Key.RightCtrl].isPressed);
            altKey.Set(keys[Key.LeftAlt].isPressed || keys[Key.RightAlt].isPressed);
        }

        // Called at the end of each frame: the "this frame" flags are over.
        internal void EndFrame()
        {
            foreach (var control in keys.Values) control.EndFrame();
            anyKey.EndFrame(); shiftKey.EndFrame(); ctrlKey.EndFrame(); altKey.EndFrame();
        }
        internal static void EndCurrentFrame() { current?.EndFrame(); }
    }

    public enum InputActionType { Value = 0, Button = 1, PassThrough = 2 }

    public sealed class InputAction : IDisposable
    {
        private static readonly List<InputAction> enabledActions = new List<InputAction>();
        private readonly Key boundKey;

        /// <summary>
        /// The interactions, processors and expectedControlType arguments are ignored. Only a
        /// "&lt;Keyboard&gt;/" path that names a single key binds anything. Unity's InputAction
        /// resolves any control path, such as a mouse or gamepad binding.
        /// </summary>
        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            this.binding = binding;
            boundKey = KeyOfBinding(binding);
        }

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }
        internal string binding { get; }

        /// <summary>
        /// This event is raised only when a bound key goes down, whatever the action type. The stub
        /// has no started or canceled events, which Unity's InputAction also raises.
        /// </summary>
        public event Action<CallbackContext> performed;

        public void Enable() { if (!enabled) { enabled = true; lock (enabledActions) enabledActions.Add(this); } }
        public void Disable() { if (enabled) { enabled = false; lock (enabledActions) enabledActions.Remove(this); } }
        public void Dispose() { Disable(); performed = null; }

        // "<Keyboard>/f1" names Key.F1, "<Keyboard>/1" Key.Digit1; other paths bind nothing.
        private static Key KeyOfBinding(string path)
        {
            if (path == null || !path.StartsWith("<Keyboard>/", StringComparison.OrdinalIgnoreCase)) return Key.None;
            string control = path.Substring("<Keyboard>/".Length);
            if (control.Length == 1 && char.IsDigit(control[0])) control = "Digit" + control;
            return Enum.TryParse(control, true, out Key key) && Enum.IsDefined(typeof(Key), key) ? key : Key.None;
        }

        internal static void KeyPressed(Keyboard keyboard, KeyControl control)
        {
            List<InputAction> bound;
            lock (enabledActions) bound = enabledActions.Where(a => a.boundKey == control.keyCode).ToList();
            foreach (var action in bound)
            {
                try { action.performed?.Invoke(new CallbackContext(action, control)); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        public struct CallbackContext
        {
            internal CallbackContext(InputAction action, InputControl control) { this.action = action; this.control = control; }
            public InputAction action { get; }
            public InputControl control { get; }
            /// <summary>
            /// This is true for every context this stub creates, because a context is only built
            /// for a key press. Unity checks the action's phase instead.
            /// </summary>
            public bool performed => action != null;
            public bool ReadValueAsButton() { return control is ButtonControl button && button.isPressed; }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        internal ButtonControl(InputDevice device, string name) { this.device = device; this.name = name; }

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        internal void Set(bool pressed)
        {
            if (pressed == isPressed) return;
            isPressed = pressed;
            if (pressed) wasPressedThisFrame = true; else wasReleasedThisFrame = true;
        }
        internal void EndFrame() { wasPressedThisFrame = wasReleasedThisFrame = false; }
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(InputDevice device, Key key) : base(device, Name(key)) { keyCode = key; }
        public Key keyCode { get; }

        private static string Name(Key key)
        {
            string text = key.ToString();
            if (text.StartsWith("Digit", StringComparison.Ordinal)) return text.Substring(5);
            return char.ToLowerInvariant(text[0]) + text.Substring(1);
        }
    }
}
