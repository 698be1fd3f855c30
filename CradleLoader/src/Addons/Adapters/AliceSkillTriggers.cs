/*
 * Skills are bound to button and keyboard combinations, which are parsed once at registration and
 * checked each time IN.KA's pressing state updates. A trigger fires its skill only on the update
 * where its full combination goes from not held to held, and only while the console, UI and event
 * handling leave game input free. Edge state is kept per trigger in a static dictionary shared by
 * registration and evaluation.
 */
using System;
using System.Collections.Generic;
using CradleLoader.Addons.Authoring;
using evt;
using HarmonyLib;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using XX;

namespace CradleLoader.Addons.Adapters;

static class AliceSkillTriggers
{
    /// <summary>
    /// Holds the parsed combination, the lazily filled KeyControl cache and the last update's held
    /// state.
    /// </summary>
    sealed class Trigger
    {
        public string SkillId;
        public string[] Buttons;
        public AddonKeyModifiers Modifiers;
        public Key[] KeyCodes;
        public KeyControl[] Keys;
        public bool WasComplete;
    }

    /// <summary>
    /// Ordinal keys by skill id; registering an id again replaces the old trigger and resets its
    /// edge state.
    /// </summary>
    static readonly Dictionary<string, Trigger> triggers =
        new Dictionary<string, Trigger>(StringComparer.Ordinal);

    internal static bool Register(string skillId, string spec)
    {
        string[] buttons;
        AddonKeyModifiers modifiers;
        string[] names;
        if (!AddonSkillKeys.TryParse(spec, out buttons, out modifiers, out names))
            return false;
        var codes = new Key[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            // Enum.TryParse here is case-sensitive; one unmappable name rejects the whole spec and
            // leaves any earlier registration for this id untouched.
            if (!Enum.TryParse(names[i], out Key code))
                return false;
            codes[i] = code;
        }
        triggers[skillId] = new Trigger
        {
            SkillId = skillId,
            Buttons = buttons,
            Modifiers = modifiers,
            KeyCodes = codes,
            Keys = new KeyControl[codes.Length],
        };
        return true;
    }

    [HarmonyPatch(typeof(KEY), nameof(KEY.updatePressing))]
    static class Patch_KEY_UpdatePressing_SkillTriggers
    {
        [HarmonyPostfix]
        static void Postfix(KEY __instance)
        {
            // Only IN.KA advances edge state, so updates of other KEY instances cannot consume a
            // press.
            if (__instance == IN.KA)
                Evaluate(__instance);
        }
    }

    static void Evaluate(KEY input)
    {
        if (triggers.Count == 0)
            return;
        var keyboard = Keyboard.current;
        bool active = !DevConsole.ConsoleView.BlocksGameInput &&
            API.GameBinding.Player != null &&
            !IN.FlgUiUse.isActive() &&
            !EV.isStoppingGameHandle();
        foreach (var trigger in triggers.Values)
        {
            bool complete = IsHeld(trigger, input, keyboard);
            if (complete && !trigger.WasComplete && active)
                AddonRuntime.TriggerSkill(trigger.SkillId);
            // Updated even when inactive, so a combination already held when play resumes fires
            // only after release and a new press.
            trigger.WasComplete = complete;
        }
    }

    static bool IsHeld(Trigger trigger, KEY input, Keyboard keyboard)
    {
        foreach (string button in trigger.Buttons)
        {
            // Unknown names map to 0 in ButtonState and so always fail the combination.
            if (ButtonState(input, button) <= 0f)
                return false;
        }
        // With no keys, modifiers are not checked and at least one button is required; an empty
        // spec is never held.
        if (trigger.KeyCodes.Length == 0)
            return trigger.Buttons.Length > 0;
        if (keyboard == null)
            return false;
        for (int i = 0; i < trigger.KeyCodes.Length; i++)
        {
            // Refetched when missing or tied to another device, so the cache follows a change of
            // Keyboard.current.
            if (trigger.Keys[i] == null || (object)trigger.Keys[i].device != keyboard)
                trigger.Keys[i] = keyboard[trigger.KeyCodes[i]];
            if (!trigger.Keys[i].isPressed)
                return false;
        }
        AddonKeyModifiers current =
            (keyboard.ctrlKey.isPressed ? AddonKeyModifiers.Ctrl : AddonKeyModifiers.None) |
            (keyboard.shiftKey.isPressed ? AddonKeyModifiers.Shift : AddonKeyModifiers.None) |
            (keyboard.altKey.isPressed ? AddonKeyModifiers.Alt : AddonKeyModifiers.None);
        // Modifiers must match exactly: a Ctrl+K trigger is not held while Ctrl+Shift+K is down.
        return current == trigger.Modifiers;
    }

    static float ButtonState(KEY input, string button)
    {
        // Button names are matched case-sensitively to KEY's mv values.
        switch (button)
        {
        case "z": return input.mvZ;
        case "x": return input.mvX;
        case "c": return input.mvC;
        case "a": return input.mvA;
        case "s": return input.mvS;
        case "d": return input.mvD;
        case "lsh": return input.mvLSH;
        case "ta": return input.mvTA;
        case "ba": return input.mvBA;
        case "la": return input.mvLA;
        case "ra": return input.mvRA;
        default: return 0f;
        }
    }
}
