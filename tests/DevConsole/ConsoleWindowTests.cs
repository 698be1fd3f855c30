/*
 * The developer console window as a player meets it: the DevConsole setting turned on, the hotkey
 * pressed on the Input System keyboard, lines typed into the IMGUI field and submitted, history,
 * completion, Esc, and the game's keys held back while it is open.
 */
using System.IO;
using System.Linq;
using BepInEx;
using CradleLoader.DevConsole;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace CradleLoader.Tests.DevConsole
{
    [Collection("live game")]
    public class ConsoleWindowTests
    {
        private readonly LiveGame game;

        public ConsoleWindowTests(LiveGame game) => this.game = game;

        /// <summary>Turns the DevConsole setting on or off as the settings page does (its OnChanged runs).</summary>
        internal static void SetConsoleEnabled(bool on) =>
            CLAPI.Settings.AllSettings.Single(s => s.RowKey == "cl.DevConsole").Apply(on, true);

        /// <summary>Presses and releases the console's hotkey, once the game's text fields have let go of the keyboard.</summary>
        internal static void PressHotkey(LiveGame game)
        {
            game.Frames(4);
            Keyboard.current.Press(Key.Backquote);
            game.Frames(1);
            Keyboard.current.Release(Key.Backquote);
            game.Frames(2);
        }

        /// <summary>Queues IMGUI key events for the next frame, pumps it, and returns what the console printed.</summary>
        private string Keys(params (KeyCode Key, char Character)[] keys)
        {
            var from = ConsoleLog.NextIndex;
            foreach (var (key, character) in keys) UnityEngine.Event.EnqueueKey(key, character);
            game.Frames(1);
            return string.Join("\n", ConsoleLog.ReadFrom(from, out _, out _).Select(l => l.Text));
        }

        private string Type(string text)
        {
            UnityEngine.Event.EnqueueText(text);
            return Keys((KeyCode.Return, '\0'));
        }

        [Fact]
        public void HotkeyOpensTheWindowWhoseLinesRunWithHistoryCompletionAndBlockedGameKeys()
        {
            var history = Path.Combine(Paths.ConfigPath, "CradleLoader", "console_history.txt");
            PressHotkey(game);
            Assert.False(ConsoleView.IsOpen); // the setting is off by default

            SetConsoleEnabled(true);
            try
            {
                PressHotkey(game);
                Assert.True(ConsoleView.IsOpen);
                Assert.True(XX.IN.FlgUiUse.isActive());

                Assert.Equal("> echo typed line\ntyped line", Type("echo typed line"));
                Assert.Equal("echo typed line", File.ReadAllLines(history).Last());

                // Up recalls the line; Tab completes a command name ("ech" → "echo ").
                Assert.Equal("> echo typed line\ntyped line", Keys((KeyCode.UpArrow, '\0'), (KeyCode.Return, '\0')));
                UnityEngine.Event.EnqueueText("ech");
                Assert.StartsWith("> echo", Keys((KeyCode.Tab, '\0'), (KeyCode.Return, '\0')));
                // An argument completes from the command's own list, a path from the game's types.
                UnityEngine.Event.EnqueueText("skill SampleMod.D");
                Assert.StartsWith("> skill SampleMod.Dash\nSampleMod.Dash: ", Keys((KeyCode.Tab, '\0'), (KeyCode.Return, '\0')));
                UnityEngine.Event.EnqueueText("get XX.LabeledInputField.focus_exist_");
                Assert.StartsWith("> get XX.LabeledInputField.focus_exist_t\n", Keys((KeyCode.Tab, '\0'), (KeyCode.Return, '\0')));

                // While open, what the game reads from the keys is cleared every frame.
                XX.IN.KA.mvZ = 1f;
                game.Frames(1);
                Assert.Equal(0f, XX.IN.KA.mvZ);

                Keys((KeyCode.Escape, '\0'));
                Assert.False(ConsoleView.IsOpen);
                Assert.False(XX.IN.FlgUiUse.isActive());
                game.Frames(1);
                XX.IN.KA.mvZ = 1f;
                game.Frames(1);
                Assert.Equal(1f, XX.IN.KA.mvZ);
            }
            finally
            {
                SetConsoleEnabled(false);
                XX.IN.KA.mvZ = 0f;
            }
        }
    }
}
