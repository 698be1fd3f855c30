/*
 * Makes custom CATEG values usable by the game menu. On Awake the controller cache array is grown
 * to cover the generator's range. For a registered custom value, appearCategory is replaced by
 * steps that quit the current page, then create or reuse a GameMenuCategoryController from that
 * cache and show it.
 */
namespace CradleLoader.EscMenu.Patch;

using HarmonyLib;
using nel.gm;
using XX;

/// <summary>
/// Grows <see cref="UiGameMenu.AGmcCache"/> to cover every <see cref="CATEG"/> value,
/// including those <see cref="GameMenuCategories"/> adds, when the menu awakes.
/// </summary>
[HarmonyPatch(typeof(UiGameMenu), "Awake")]
internal static class Patch_UiGameMenu_Awake
{
    [HarmonyPostfix]
    private static void Postfix(UiGameMenu __instance) =>
        GameMenuCategories.CategoryValues.EnsureCapacity(ref __instance.AGmcCache);
}

/// <summary>
/// Takes over <see cref="UiGameMenu.appearCategory"/> for custom categories, giving each its
/// own <see cref="GameMenuCategoryController"/>. Vanilla categories run the original.
/// </summary>
[HarmonyPatch(typeof(UiGameMenu), nameof(UiGameMenu.appearCategory))]
internal static class Patch_UiGameMenu_appearCategory
{
    [HarmonyPrefix]
    private static bool Prefix(UiGameMenu __instance, CATEG ct, bool force)
    {
        // Vanilla values and unknown custom values return true, so the original method runs.
        if (!GameMenuCategories.TryGetCategory((int)ct, out GameMenuCategories.CategoryRegistration reg))
            return true;

        IN.clearPushDown(true);

        // Without force, showing the category that is already shown does nothing and still skips
        // the original.
        if (!force && __instance.appear_categ == ct) return false;

        // The switch sound plays only when the category changes and af has reached BXR_DELAYT + 2.
        if (!force && __instance.appear_categ != ct && __instance.af >= __instance.BXR_DELAYT + 2)
            SND.Ui.play("tool_changegear");
        __instance.quitAppearCategory();

        __instance.EditFocusInitTo = null;
        __instance.appear_categ = ct;

        // Grown again here in case categories were added after the menu awoke, so the index below
        // is in range.
        GameMenuCategories.CategoryValues.EnsureCapacity(ref __instance.AGmcCache);
        // The entry is created on the first appear and reused afterwards, which is why the
        // controller clears its designer on every appear.
        __instance.AppearC = __instance.AGmcCache[(int)ct] ??
                              (__instance.AGmcCache[(int)ct] = new GameMenuCategoryController(__instance, ct, reg));

        __instance.BxRRemake(force);

        __instance.AppearC?.initAppearWhole();

        if (__instance.waiting_categ_for_ != CATEG.NONE)
        {
            if (ct != __instance.waiting_categ_for_) ((Designer)__instance.BxR).hide();
            else ((Designer)__instance.BxR).bind();
        }

        return false;
    }
}
