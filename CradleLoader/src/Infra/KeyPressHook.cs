/*
 * Turns a keyboard key into an Input System action whose presses are handed to CallbackRuntime
 * unless the game's text field has focus. Subscribe builds and enables one InputAction per call,
 * and ControlName maps the Key enum to a binding-path segment. The returned Subscription owns that
 * action until it is disposed.
 */
using System;
using UnityEngine.InputSystem;

namespace CradleLoader.Infra
{
    /// <summary>
    /// Subscription to a keyboard shortcut key.
    /// </summary>
    internal static class KeyPressHook
    {
        /// <summary>
        /// Registers <paramref name="onPressed"/> for a press on <paramref name="key"/>.
        /// Presses while text is being typed are ignored; the callback is queued
        /// through <c>CallbackRuntime</c>.
        /// </summary>
        internal static IDisposable Subscribe(Key key, Action onPressed)
        {
            if (onPressed == null) throw new ArgumentNullException(nameof(onPressed));

            InputAction action = new InputAction(
                type: InputActionType.Button, binding: "<Keyboard>/" + ControlName(key));
            action.performed += (InputAction.CallbackContext context) =>
            {
                if (InputFocus.IsTyping) return;

                // The press is filtered when it happens, then queued instead of being invoked
                // inline in the input callback.
                CallbackRuntime.Enqueue(onPressed);
            };
            action.Enable();
            return new Subscription(action);
        }

        private static string ControlName(Key key)
        {
            string name = key.ToString();
            // Key.Digit1 becomes "1" because its name is six characters starting with Digit; any
            // other name only has its first letter lowered, so LeftArrow becomes "leftArrow".
            if (name.StartsWith("Digit", StringComparison.Ordinal) && name.Length == 6)
                return name.Substring(5);

            return char.ToLowerInvariant(name[0]) + name.Substring(1);
        }

        private sealed class Subscription : IDisposable
        {
            private InputAction action;

            internal Subscription(InputAction action)
            {
                this.action = action;
            }

            public void Dispose()
            {
                // The field is cleared before the action is disabled, so a second Dispose returns
                // immediately.
                InputAction owned = action;
                action = null;
                if (owned == null) return;

                owned.Disable();
                owned.Dispose();
            }
        }
    }
}
