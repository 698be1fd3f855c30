/*
 * Entries with id ushort.MaxValue are blanked out of UiSkillManageBox.ASelected just before
 * writeBinaryTo runs. A finalizer then copies the prefix's clone back, so the array is restored
 * even when the write throws. SkillSerializationState separately snapshots a skill's two
 * visibility flags so they can be written back later: the add-on skills of the game's skill table
 * are hidden while writeBinaryTo runs, so the game's skill save shows none of them, and shown again
 * after it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using nel;

namespace CradleLoader.Addons.Adapters;

/// <summary>
/// Captures visible and first_visible at construction, so Restore writes back exactly those values
/// even if the skill changed in between.
/// </summary>
sealed class SkillSerializationState
{
    readonly PrSkill skill;
    readonly bool visible;
    readonly bool firstVisible;
    internal SkillSerializationState(PrSkill skill)
    {
        this.skill = skill;
        visible = skill.visible;
        firstVisible = skill.first_visible;
    }

    internal void Restore()
    {
        skill.visible = visible;
        skill.first_visible = firstVisible;
    }
}

[HarmonyPatch(typeof(UiSkillManageBox), nameof(UiSkillManageBox.writeBinaryTo))]
static class Patch_UiSkillManageBox_WriteBinaryTo_Addons
{
    [HarmonyPrefix]
    static void Prefix(out PrSkill[] __state)
    {
        // A null __state tells the finalizer that no snapshot exists because ASelected was
        // missing.
        __state = null;
        var selected = UiSkillManageBox.ASelected;
        if (selected == null)
            return;
        // The shallow clone keeps every original reference, including the entries about to be
        // nulled, for the finalizer to put back.
        __state = (PrSkill[])selected.Clone();
        for (int i = 0; i < selected.Length; i++)
        {
            if (selected[i] != null && selected[i].id == ushort.MaxValue)
                selected[i] = null;
        }
    }

    [HarmonyFinalizer]
    static Exception Finalizer(Exception __exception, PrSkill[] __state)
    {
        var selected = UiSkillManageBox.ASelected;
        if (selected != null && __state != null)
            Array.Copy(__state, selected, Math.Min(__state.Length, selected.Length));
        // Returning the incoming exception leaves a failure of writeBinaryTo as it was, and null
        // when it completed normally.
        return __exception;
    }
}

[HarmonyPatch(typeof(UiSkillManageBox), nameof(UiSkillManageBox.writeBinaryTo))]
static class Patch_UiSkillManageBox_WriteBinaryTo_AddonVisibility
{
    [HarmonyPrefix]
    static void Prefix(out List<SkillSerializationState> __state)
    {
        __state = new List<SkillSerializationState>();
        var skills = SkillManager.getSkillDictionary();
        if (skills == null)
            return;
        foreach (PrSkill skill in skills.Values)
        {
            if (skill == null || skill.id != ushort.MaxValue)
                continue;
            __state.Add(new SkillSerializationState(skill));
            skill.visible = skill.first_visible = false;
        }
    }

    [HarmonyFinalizer]
    static Exception Finalizer(Exception __exception, List<SkillSerializationState> __state)
    {
        if (__state != null)
            foreach (SkillSerializationState state in __state)
                state.Restore();
        return __exception;
    }
}
