/*
 * Adds CradleLoader's pieces to the game's settings screen through Harmony patches. These are a
 * mod-settings page with an open button, a search box for settings tabs, extra entries in the
 * reset prompt and handling of settings changes. Construction starts the screen in
 * CLSettingsScreen and takes a SettingsStore snapshot. Submit commits the snapshot, revert
 * restores it and resume may retake it. Destruct clears the shared search, page and tab state, but
 * only for the screen that owns it. Prefix patches that return false skip the game's own method,
 * and the reset-prompt transpiler rewrites two spots in its IL. Failures in CradleLoader's
 * additions are reported through CLAPI.Errors rather than breaking the menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using nel;
using nel.gm;
using UnityEngine;
using XX;

namespace CradleLoader.Settings.UI.Patch;

/// <summary>
/// Harmony matches the constructor overload by this exact parameter type list, so any change to
/// that signature means the patch no longer finds its target.
/// </summary>
[HarmonyPatch(typeof(UiCFG), MethodType.Constructor, new[]
{
    typeof(UiBoxDesignerFamily),
    typeof(UiBoxDesigner),
    typeof(UiBoxDesigner),
    typeof(Designer),
    typeof(bool),
    typeof(bool),
    typeof(UiCFG.FnCfgTabCreateAfter),
    typeof(bool)
})]
internal static class Patch_UiCFG_Constructor
{
    private static void Prefix(UiCFG __instance, UiBoxDesigner _Bx, bool _is_title, ref UiCFG.FnCfgTabCreateAfter _FnDesignerCreateAfter)
    {
        // Wrap the vanilla tab-created callback: the CradleLoader button is added first, then the original callback runs.
        UiCFG.FnCfgTabCreateAfter original = _FnDesignerCreateAfter;
        // The screen is begun and any earlier page is forgotten before the tab callback is
        // replaced, so the closure below only ever acts on this instance.
        CLSettingsScreen.BeginScreen(__instance);
        ModSettingsPage.Forget();
        _FnDesignerCreateAfter = (tab, category) =>
        {
            // Only the SNEAK_DIFFICULTY tab gets the open button, and the category's name is
            // passed as its key.
            if (category == UiCFG.CATEG.SNEAK_DIFFICULTY)
                AddOpenButton(__instance, tab, category.ToString());

            // The game may pass no callback, so the original is invoked only when it exists.
            original?.Invoke(tab, category);
        };

        SettingsStore.Snapshot();

        // Wanted is checked again in the Postfix with the same flag, so the panel is shrunk before
        // construction and the window is shown under it afterwards.
        if (SettingsSearchWindow.Wanted(_is_title))
            SettingsSearchWindow.ShrinkPanel(_Bx);
    }

    // Exceptions are caught here, so a failing button still lets the original tab callback run
    // after it.
    private static void AddOpenButton(UiCFG cfg, Designer tab, string key)
    {
        try
        {
            ModSettingsPage.AddOpenButton(cfg, tab, key);
        }
        catch (Exception e)
        {
            CLAPI.Errors.Report(e, "adding the mod settings button");
        }
    }

    private static void Postfix(UiCFG __instance, UiBoxDesigner _Bx, bool _is_title)
    {
        // Tabs are registered before the page is built, so Build sees the finished tab layout.
        SettingsTabs.AfterConstruct(__instance);

        try
        {
            ModSettingsPage.Build(__instance);
        }
        catch (Exception e)
        {
            // A page that failed half way is dropped, so Relink, Run and Close find no page to act
            // on.
            ModSettingsPage.Forget();
            CLAPI.Errors.Report(e, "building the mod settings page");
        }

        if (SettingsSearchWindow.Wanted(_is_title))
            SettingsSearchWindow.ShowUnder(_Bx);
    }
}

[HarmonyPatch(typeof(UiCFG), nameof(UiCFG.deactivateDesigner))]
internal static class Patch_UiCFG_deactivateDesigner
{
    private static void Prefix(UiCFG __instance)
    {
        // Runs before the game deactivates the designer, while the page's state is still in place.
        ModSettingsPage.BeforeDeactivate(__instance);
    }

    private static void Postfix(UiCFG __instance)
    {
        // The search box is reset on every deactivation, but the search window is hidden only on
        // the title screen.
        SettingsSearchBox.Reset();
        if (__instance.is_title)
            SettingsSearchWindow.Hide();
    }
}

[HarmonyPatch(typeof(UiCFG), nameof(UiCFG.destruct))]
internal static class Patch_UiCFG_destruct
{
    private static void Postfix(UiCFG __instance)
    {
        // EndScreen returning false means this config does not own the screen, and the shared
        // search, page and tab state is left alone for the owner.
        if (!CLSettingsScreen.EndScreen(__instance))
            return;

        SettingsSearchFilter.Clear();
        SettingsSearchBox.Forget();
        ModSettingsPage.Forget(__instance);
        SettingsTabs.Forget(__instance);
    }
}

[HarmonyPatch(typeof(UiCFG), nameof(UiCFG.MainBoxRelink))]
internal static class Patch_UiCFG_MainBoxRelink
{
    // When the mod settings page handles the relink, vanilla's is skipped.
    private static bool Prefix(UiCFG __instance)
    {
        return !ModSettingsPage.Relink(__instance);
    }
}

// Reset

[HarmonyPatch(typeof(UiCFG), nameof(UiCFG.initResetPrompt))]
internal static class Patch_UiCFG_initResetPrompt
{
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        // Two edits, paired: the reset entries are added to the checker's keys AND the box height grows to hold them. Both
        // matches must occur exactly once; otherwise the patch fails rather than applying only one of them.
        FieldInfo keys = AccessTools.Field(typeof(DsnDataChecks), "keys");
        MethodInfo extend = AccessTools.Method(typeof(SettingsResetPrompt), nameof(SettingsResetPrompt.ExtendKeys));
        MethodInfo height = AccessTools.Method(typeof(SettingsResetPrompt), nameof(SettingsResetPrompt.Height));

        List<CodeInstruction> code = instructions.ToList();
        int keysEdits = 0;
        int heightEdits = 0;
        for (int i = 0; i < code.Count; i++)
        {
            if (code[i].StoresField(keys))
            {
                // The call goes in just before the stfld, so ExtendKeys takes the value about to
                // be stored and returns the one that is stored instead. The i++ steps onto the
                // shifted stfld, and the loop's own increment then moves past it.
                code.Insert(i, new CodeInstruction(OpCodes.Call, extend));
                i++;
                keysEdits++;
            }
            else if (code[i].opcode == OpCodes.Ldc_R4 && code[i].operand is float value && value == 270f)
            {
                // The call goes after the ldc.r4, so Height takes the constant 270f and its result
                // replaces it. The i++ skips the inserted call.
                code.Insert(i + 1, new CodeInstruction(OpCodes.Call, height));
                i++;
                heightEdits++;
            }
        }

        // Throwing here makes Harmony fail the whole patch, so the game's unmodified method keeps
        // running.
        if (keysEdits != 1 || heightEdits != 1)
            throw new InvalidOperationException($"UiCFG.initResetPrompt IL changed (checks keys={keysEdits}/1, height={heightEdits}/1); the extra reset entries are unavailable.");

        return code;
    }

    private static void Postfix(UiCFG __instance)
    {
        // A failure is reported and the prompt still opens as the game built it.
        try { SettingsResetPrompt.AfterOpen(__instance); }
        catch (Exception e) { CLAPI.Errors.Report(e, "preparing the reset prompt"); }
    }
}

[HarmonyPatch(typeof(UiCFG), nameof(UiCFG.fnClickResetPrompt))]
internal static class Patch_UiCFG_fnClickResetPrompt
{
    // Runs the CradleLoader / mod settings reset when the reset button is clicked, before vanilla's handling.
    private static void Prefix(UiCFG __instance, aBtn B)
    {
        // A null button, or one whose title is not exactly "&&Reset", leaves the click to the game
        // alone.
        if (B == null || B.title != "&&Reset")
            return;

        // The exception is caught, so the game's own reset still runs even when the mod reset
        // fails.
        try { SettingsResetPrompt.OnSubmit(__instance); }
        catch (Exception e) { CLAPI.Errors.Report(e, "resetting CradleLoader / mod settings"); }
    }
}

[HarmonyPatch(typeof(UiCFG), nameof(UiCFG.resume))]
internal static class Patch_UiCFG_resume
{
    private static void Prefix(UiCFG __instance, out bool __state)
    {
        // Records in __state whether the screen was in the GAME state before the game's resume
        // changed it. Harmony hands __state to the Postfix.
        __state = __instance.ui_state == UiCFG.STATE.GAME;
        // The mod page is closed before the game resumes, so resume works on the game's own
        // designer.
        ModSettingsPage.Close(__instance);
    }

    private static void Postfix(UiCFG __instance, bool __state)
    {
        CLSettingsScreen.Sync(__instance);

        // A resume from the game state keeps the existing snapshot.
        if (!__state)
            SettingsStore.Snapshot();

        if (__instance.is_title)
            SettingsSearchWindow.Resume();
    }
}

[HarmonyPatch(typeof(UiCFG), nameof(UiCFG.revertData))]
internal static class Patch_UiCFG_revertData
{
    private static void Postfix()
    {
        // Runs after the game restores its own settings, returning the mod settings to the last
        // snapshot.
        SettingsStore.Revert();
    }
}

[HarmonyPatch(typeof(UiCFG), nameof(UiCFG.runBoxDesignerEdit))]
internal static class Patch_UiCFG_runBoxDesignerEdit
{
    private static bool Prefix(UiCFG __instance, ref bool __result)
    {
        // When a CradleLoader page handles the edit, vanilla's handling is skipped.
        if (!ModSettingsPage.Run(__instance))
            return true;

        // Setting __result and returning false makes runBoxDesignerEdit report true without
        // running the game's handling.
        __result = true;
        return false;
    }
}

// Submitting commits the edited settings.
[HarmonyPatch(typeof(UiCFG), nameof(UiCFG.submitData))]
internal static class Patch_UiCFG_submitData
{
    private static void Postfix()
    {
        SettingsStore.Commit(true);
    }
}

// Each created settings tab is registered for search.
[HarmonyPatch(typeof(UiCFG), nameof(UiCFG.createBoxDesignerContentMain))]
internal static class Patch_UiCFG_createBoxDesignerContentMain
{
    private static void Postfix(UiCFG __instance, Designer CurTab, UiCFG.CATEG categ)
    {
        // The category is included in the error message, so a failure names the tab that could not
        // be registered.
        try { SettingsTabs.OnTabContentCreated(__instance, CurTab, categ); }
        catch (Exception e) { CLAPI.Errors.Report(e, $"registering settings tab {categ} for search"); }
    }
}

// Settings columns: SettingsTabs may adjust the scroll step or refuse it.
[HarmonyPatch(typeof(ColumnRow), nameof(ColumnRow.fnSlided))]
internal static class Patch_ColumnRow_fnSlided
{
    private static bool Prefix(ColumnRow __instance, ref int move, ref bool __result)
    {
        // A true result lets the game's fnSlided run with the move AdjustSlide may have changed. A
        // false result makes fnSlided return false without running.
        if (SettingsTabs.AdjustSlide(__instance, ref move))
            return true;

        __result = false;
        return false;
    }
}

// An in-game settings menu whose config is not the one owned by the CradleLoader settings screen releases its evac first.
[HarmonyPatch(typeof(UiGMCCfg), nameof(UiGMCCfg.initAppearMain))]
internal static class Patch_UiGMCCfg_initAppearMain
{
    private static void Prefix(UiGMCCfg __instance)
    {
        // An in-game menu with no EditCfg is left alone.
        if (__instance.EditCfg != null && CLSettingsScreen.Owner != __instance.EditCfg)
            __instance.releaseEvac();
    }
}

// Bottom subarea for the in-game settings menu: a one-cell subarea is requested (#SubareaRowScale for its height),
// and initAppearSubAreaInner then builds the search box in it.
[HarmonyPatch(typeof(UiGMC), MethodType.Constructor, new[]
{
    typeof(UiGameMenu),
    typeof(CATEG),
    typeof(bool),
    typeof(byte),
    typeof(byte),
    typeof(byte),
    typeof(byte),
    typeof(float),
    typeof(float)
})]
internal static class Patch_UiGMC_Constructor
{
    private static void Prefix(CATEG _categ, ref byte _subarea_btm_clms, ref byte _subarea_btm_rows, ref float _subarea_btm_row_height)
    {
        if (_categ != CATEG.SETTINGS)
            return;

        // If the settings category already asks for a bottom subarea, it is kept as it is and no
        // search box is added.
        if (_subarea_btm_clms != 0 || _subarea_btm_rows != 0)
        {
            Plugin.Logger.LogWarning("[CradleLoader.Settings] The in-game settings category already has a bottom subarea; the search box is not added there.");
            return;
        }

        _subarea_btm_clms = 1;
        _subarea_btm_rows = 1;
        // Asking for a 1×1 subarea here is what makes the game call initAppearSubAreaInner for the
        // bottom area of the settings category.
        _subarea_btm_row_height = SettingsSearchBox.SubareaRowScale;
    }
}

[HarmonyPatch(typeof(UiGMC), nameof(UiGMC.initAppearSubAreaInner))]
internal static class Patch_UiGMC_initAppearSubAreaInner
{
    private static void Postfix(UiGMC __instance, UiBoxDesigner Ds, bool is_top, ref bool __result)
    {
        // Acts only when the game built nothing (__result false), the area is the bottom one, a
        // designer exists and the category is SETTINGS.
        if (__result || is_top || Ds == null || __instance.categ != CATEG.SETTINGS)
            return;

        try
        {
            // The designer is initialised before the search box is built into it.
            Ds.init();
            SettingsSearchBox.Build(Ds);
            // __result is set only after Build succeeds, so a failure leaves the subarea reported
            // as not built.
            __result = true;
        }
        catch (Exception e)
        {
            CLAPI.Errors.Report(e, "building the search box in the in-game settings menu");
        }
    }
}
