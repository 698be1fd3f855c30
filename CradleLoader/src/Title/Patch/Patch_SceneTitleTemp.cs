/*
 * Hooks three title-screen methods with Harmony. A postfix on logo setup adds the loader's version
 * line. A prefix cancels the language switch while an overlay is showing. A postfix on the
 * per-frame tick runs the loader's world, layout, overlay, chrome and menu updates in a fixed
 * order, stopping early when no main-menu window is open.
 */
using CradleLoader.Settings;
using HarmonyLib;
using nel.title;
using XX;

namespace CradleLoader.Title.Patch
{
    // SceneTitleTemp.initTitleLogo: after the version text has been written,
    // append a second line with CradleLoader's own version
    [HarmonyPatch(typeof(SceneTitleTemp), "initTitleLogo")]
    internal static class Patch_SceneTitleTemp_initTitleLogo
    {
        [HarmonyPostfix]
        static void Postfix(SceneTitleTemp __instance)
        {
            TitleVersionLine.Append(__instance);
        }
    }

    // SceneTitleTemp.languageShift: no language switch while an overlay is open
    [HarmonyPatch(typeof(SceneTitleTemp), "languageShift")]
    internal static class Patch_SceneTitleTemp_languageShift
    {
        /// <summary>
        /// Returning false makes Harmony skip the original method, so the language switch runs only
        /// while TitleOverlays reports no overlay showing.
        /// </summary>
        [HarmonyPrefix]
        static bool Prefix() => !TitleOverlays.IsShowing;
    }

    // SceneTitleTemp.runIRD: per-frame tick - temporary world management, menu layout,
    // overlay fade, chrome alpha and the open main-menu window
    [HarmonyPatch(typeof(SceneTitleTemp), "runIRD")]
    internal static class Patch_SceneTitleTemp_runIRD
    {
        [HarmonyPostfix]
        static void Postfix(SceneTitleTemp __instance)
        {
            // The scene whose state the main menu's windows switch.
            CLAPI.MainMenu.Current = __instance;
            global::CradleLoader.API.TemporaryWorldRuntime.TitleFrame(__instance);
            TitleMenuLayout.CenterTopRow(__instance);
            TitleOverlays.AdvanceFade(UnityEngine.Time.deltaTime);
            // IsShowing is read after this frame's fade step, so the chrome is set from the
            // overlay state left by AdvanceFade.
            TitleChrome.Apply(__instance, TitleOverlays.IsShowing);
            var mm = CLAPI.MainMenu;
            // The command-bar fade and window polling run only while CurrentOpenButton is set;
            // otherwise the tick ends here.
            if (mm.CurrentOpenButton == null) return;
            TitleCommandBar.AdvanceFade(__instance, UnityEngine.Time.deltaTime);
            mm.PollOpenWindow();
        }
    }

    internal static class TitleVersionLine
    {
        internal static void Append(SceneTitleTemp instance)
        {
            // Skips when the option is off or there is no version text. Otherwise it appends a
            // small-font line to the existing text, so a second call on the same text would add a
            // second line.
            if (!CLSettings.ShowTitleVersionLine) return;
            TextRenderer version = instance?.TxVer;
            if (version == null) return;
            version.text_content = version.text_content
                + "\n<font size=\"10\">" + global::CradleLoader.Localization.CLStrings.ProductName + " v1.1.0</font>";
        }
    }
}
