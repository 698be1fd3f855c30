/*
 * Turns story-flag writes and quest tracker changes into callbacks for mods. Flag changes are
 * found by reading the flag before and after setSF. Quest starts and removals are found by
 * checking the tracker's active and finished lists around updateQuest and remove. Phase changes
 * are caught by rewriting every QuestTracker method that stores QuestProgress.phase so that the
 * store goes through SetPhase, which publishes QuestUpdated and, when the quest's end phase is
 * crossed, QuestCompleted.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using CradleLoader.API.Events;
using HarmonyLib;
using nel;

namespace CradleLoader.API.Patch;

[HarmonyPatch(typeof(COOK), nameof(COOK.setSF))]
internal static class Patch_COOK_setSF_Callbacks
{
    [HarmonyPrefix]
    static void Prefix(String key, out Int32 __state) => __state = COOK.getSF(key);

    [HarmonyPostfix]
    static void Postfix(String key, Int32 __state)
    {
        Int32 after = COOK.getSF(key);
        // A write that leaves the value unchanged, such as setting a flag to its current value,
        // publishes nothing.
        if (after != __state)
        {
            Int32 before = __state;
            GameCallbackChannels.StoryFlagChanged.Publish(() => new StoryFlagChangedEventArgs(key, before, after));
        }
    }
}

[HarmonyPatch(typeof(QuestTracker), nameof(QuestTracker.updateQuest))]
internal static class Patch_QuestTracker_updateQuest_Callbacks
{
    [HarmonyPrefix]
    static void Prefix(QuestTracker __instance, String k, out Boolean __state) => __state = FindProgress(__instance, k) != null;

    [HarmonyPostfix]
    static void Postfix(QuestTracker __instance, String k, Boolean __state)
    {
        // A quest that already existed is not a start; changes to its phase are reported by
        // SetPhase when a QuestTracker method writes the phase.
        if (__state) return;
        QuestTracker.QuestProgress progress = FindProgress(__instance, k);
        if (progress != null)
        {
            Int32 phase = progress.phase;
            // A start reports -1 as the previous phase, so a new quest entering at phase 0 is
            // published as (-1, 0).
            GameCallbackChannels.QuestStarted.Publish(() => new QuestChangedEventArgs(k, progress, -1, phase));
        }
    }

    /// <summary>
    /// Searches the active list first, then the finished list; returns the first progress whose
    /// quest key matches, or null.
    /// </summary>
    static QuestTracker.QuestProgress FindProgress(QuestTracker tracker, String k) =>
        Find(tracker.AProg, k) ?? Find(tracker.AProgFinished, k);

    static QuestTracker.QuestProgress Find(List<QuestTracker.QuestProgress> list, String k)
    {
        if (list == null) return null;
        // An entry with a null Q yields a null key, so it matches only when k is null.
        for (int a = 0; a < list.Count; a++) if (list[a].Q?.key == k) return list[a];
        return null;
    }
}

[HarmonyPatch]
internal static class Patch_QuestTracker_PhaseWrites_Callbacks
{
    /// <summary>
    /// Stores to this field mark a method for patching, and the transpiler redirects those stores
    /// to SetPhase.
    /// </summary>
    static readonly FieldInfo PhaseField = AccessTools.Field(typeof(QuestTracker.QuestProgress), nameof(QuestTracker.QuestProgress.phase));

    /// <summary>
    /// Only QuestTracker's own methods that have IL and contain an stfld of phase are returned, so
    /// abstract or extern methods are skipped.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(QuestTracker)))
            if (method.GetMethodBody() != null && WritesPhase(method)) yield return method;
    }

    static Boolean WritesPhase(MethodBase method)
    {
        foreach (KeyValuePair<OpCode, Object> instruction in PatchProcessor.ReadMethodBody(method))
            if (instruction.Key == OpCodes.Stfld && Object.Equals(instruction.Value, PhaseField)) return true;
        return false;
    }

    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo hook = AccessTools.Method(typeof(Patch_QuestTracker_PhaseWrites_Callbacks), nameof(SetPhase));
        foreach (CodeInstruction instruction in instructions)
        {
            // Swapping stfld for a static call keeps the stack unchanged: the progress object and
            // the new value are already pushed, and SetPhase takes them in that order.
            if (instruction.StoresField(PhaseField))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = hook;
            }
            yield return instruction;
        }
    }

    /// <summary>
    /// Performs the redirected store itself and then publishes, so the write always happens even if
    /// publishing fails.
    /// </summary>
    static void SetPhase(QuestTracker.QuestProgress progress, Int32 value)
    {
        Int32 previous = progress.phase;
        progress.phase = value;
        // A store of an unchanged phase publishes nothing.
        if (value == previous) return;

        try
        {
            String key = progress.Q.key;
            GameCallbackChannels.QuestUpdated.Publish(() => new QuestChangedEventArgs(key, progress, previous, value));
            Int32 end = progress.Q.end_phase;
            // Completion fires only when the end phase is crossed upward. With end_phase 3, a move
            // from 2 to 3 or from 1 to 5 publishes, while a move from 3 to 4 or from 4 to 2 does
            // not.
            if (previous < end && value >= end)
                GameCallbackChannels.QuestCompleted.Publish(() => new QuestChangedEventArgs(key, progress, previous, value));
        }
        catch (Exception ex) { CLAPI.Errors.Report(ex, "Quest phase callback"); }
    }
}

[HarmonyPatch(typeof(QuestTracker), nameof(QuestTracker.remove), typeof(String), typeof(Boolean))]
internal static class Patch_QuestTracker_remove_Callbacks
{
    [HarmonyPrefix]
    static void Prefix(QuestTracker __instance, String k, Boolean consider_finished, out QuestTracker.QuestProgress __state)
    {
        // Remembers the progress that remove could drop; the finished list is searched only when
        // consider_finished is true.
        __state = Find(__instance.AProg, k) ?? (consider_finished ? Find(__instance.AProgFinished, k) : null);
    }

    [HarmonyPostfix]
    static void Postfix(QuestTracker __instance, String k, QuestTracker.QuestProgress __state)
    {
        // Removal is reported only when the remembered progress is in neither list afterwards, so
        // a call that found nothing or kept the entry publishes nothing.
        if (__state == null || __instance.AProg.Contains(__state) || __instance.AProgFinished.Contains(__state)) return;
        GameCallbackChannels.QuestRemoved.Publish(() => new QuestRemovedEventArgs(k, __state));
    }

    static QuestTracker.QuestProgress Find(List<QuestTracker.QuestProgress> list, String k)
    {
        if (list == null) return null;
        for (int a = 0; a < list.Count; a++) if (list[a].Q?.key == k) return list[a];
        return null;
    }
}
