/*
 * Manages the console's runtime pieces. Apply turns the settings into a hotkey subscription and a
 * log level. EnsureHost creates one object that survives scene loads, and its behaviour ticks and
 * draws ConsoleView every frame. Run starts command coroutines on that object behind Guard, which
 * reports their exceptions to the console. A Harmony postfix clears the game's pressed keys while
 * ConsoleView says input is blocked.
 */
using System;
using System.Collections;
using CradleLoader.Settings;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using XX;

namespace CradleLoader.DevConsole;

/// <summary>
/// The console's lifecycle: <see cref="CLSettings.DevConsole"/> / <see cref="CLSettings.DevConsoleKey"/>
/// decide whether the hotkey is subscribed and which key it listens for; <see cref="CLSettings.DevConsoleLog"/>
/// decides which log messages reach the console.
/// </summary>
internal static class ConsoleRuntime
{
    /// <summary>Mirror of <see cref="CLSettings.DevConsole"/>.</summary>
    internal static bool IsEnabled => CLSettings.DevConsole;

    /// <summary>Mirror of <see cref="CLSettings.DevConsoleKey"/>.</summary>
    internal static ConsoleHotkey Hotkey => CLSettings.DevConsoleKey;
    private static GameObject host;
    private static ConsoleBehaviour behaviour;
    /// <summary>
    /// The live key subscription; hotkeyBound records which key it was made for, so Apply can tell
    /// when the setting has changed.
    /// </summary>
    private static IDisposable hotkey;
    private static ConsoleHotkey hotkeyBound;

    /// <summary>Subscribes or drops the hotkey according to the settings.</summary>
    internal static void Apply()
    {
        if (!IsEnabled)
        {
            // Disabling closes the panel, drops the subscription and sets level Off, which also
            // unhooks the log listener; the host object is kept.
            ConsoleView.Close();
            hotkey?.Dispose();
            hotkey = null;
            ConsoleLog.SetLogLevel(ConsoleLogLevel.Off);

            return;
        }

        // The host has to exist before the key can open the panel, because only the host's
        // behaviour ticks and draws it.
        EnsureHost();
        ConsoleLog.SetLogLevel(CLSettings.DevConsoleLog);

        // The key changed since the old subscription: drop it so `hotkey == null` below re-subscribes.
        if (hotkey != null && hotkeyBound != Hotkey)
        {
            hotkey.Dispose();
            hotkey = null;
        }

        // ??= subscribes only when nothing is held, so calling Apply again with unchanged settings
        // keeps the existing subscription.
        hotkey ??= Infra.KeyPressHook.Subscribe(KeyOf(Hotkey), ConsoleView.Open);
        hotkeyBound = Hotkey;
    }

    /// <summary>Starts a coroutine on the console's host object, which outlives scenes.</summary>
    internal static void Run(IEnumerator routine, string name)
    {
        EnsureHost();
        behaviour.StartCoroutine(Guard(routine, name));
    }

    private static void EnsureHost()
    {
        // Unity's overloaded comparison treats a destroyed object as null, so a host destroyed
        // elsewhere is created again.
        if (host != null)
            return;

        host = new GameObject("CradleLoader.DevConsole");
        // Keeping the host across scene loads keeps running command coroutines and the panel alive
        // when the scene changes.
        UnityEngine.Object.DontDestroyOnLoad(host);
        behaviour = host.AddComponent<ConsoleBehaviour>();
    }

    /// <summary>`~`, `Insert`, then `F1`–`F12`.</summary>
    internal static Key KeyOf(ConsoleHotkey key) => key switch
    {
        ConsoleHotkey.BackQuote => Key.Backquote,
        ConsoleHotkey.Insert => Key.Insert,
        _ => Key.F1 + ((int)key - 1)
    };

    /// <summary>The legacy input manager's code for the same key as <see cref="KeyOf"/>.</summary>
    internal static KeyCode KeyCodeOf(ConsoleHotkey key) => key switch
    {
        ConsoleHotkey.BackQuote => KeyCode.BackQuote,
        ConsoleHotkey.Insert => KeyCode.Insert,
        _ => KeyCode.F1 + ((int)key - 1)
    };

    /// <summary>The host object's behaviour: ticks and draws the console.</summary>
    private sealed class ConsoleBehaviour : MonoBehaviour
    {
        private void Update() => ConsoleView.Tick();

        private void OnGUI() => ConsoleView.Draw();
    }

    /// <summary>Runs an iterator, reporting an exception it throws to the console instead of the log.</summary>
    internal static System.Collections.IEnumerator Guard(System.Collections.IEnumerator routine, string name)
    {
        // C# allows no yield return inside a try that has a catch, so each turn advances the
        // routine under the try and yields its Current outside it; an exception ends only this
        // routine.
        while (true)
        {
            object current;

            try
            {
                if (!routine.MoveNext())
                    yield break;

                current = routine.Current;
            }
            catch (Exception ex)
            {
                // Usage errors show just their message; other exceptions are prefixed with their
                // type name, and in both cases the command name comes first.
                ConsoleLog.Add(name + ": " + (ex is ConsoleUsageException ? ex.Message : ex.GetType().Name + ": " + ex.Message), ConsoleLineKind.Error);

                yield break;
            }

            yield return current;
        }
    }
}

/// <summary>Clears the game's own keyboard state while the console is open, so typing doesn't act on the game.</summary>
[HarmonyPatch(typeof(KEY), "updatePressing")]
internal static class Patch_KEY_UpdatePressing_DevConsole
{
    [HarmonyPostfix]
    private static void Postfix(KEY __instance)
    {
        // Runs after every updatePressing call, so what that call just recorded is cleared again
        // for as long as the console blocks input.
        if (ConsoleView.BlocksGameInput)
            __instance.clearPress();
    }
}

/// <summary>
/// The keys the console can open on. The values pair by index with the setting's choices, and
/// F1–F12 are 1–12 because <see cref="ConsoleRuntime.KeyOf"/> counts them from F1.
/// </summary>
internal enum ConsoleHotkey
{
    BackQuote,
    F1,
    F2,
    F3,
    F4,
    F5,
    F6,
    F7,
    F8,
    F9,
    F10,
    F11,
    F12,
    Insert
}
