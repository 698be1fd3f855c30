/*
 * Gives every registered custom category its row in the game menu's category list. After the menu
 * has laid out its vanilla rows in the CATEGORY_BTN box, the box is recorded as
 * GameMenuCategories.CategoryBox and one button per registration is added in slot order, named
 * categ_<value>, which is the name ButtonAt looks it up by. The rows share the list's height with
 * the vanilla ones up to ScrollThreshold rows; past that they keep that height and the list scrolls.
 */
namespace CradleLoader.EscMenu.Patch;

using HarmonyLib;
using nel.gm;
using XX;

/// <summary>
/// Records the category box and appends the custom category rows to it.
/// </summary>
[HarmonyPatch(typeof(UiGameMenu), "createCategoryBtn")]
internal static class Patch_UiGameMenu_createCategoryBtn
{
    [HarmonyPostfix]
    private static void Postfix(Designer Ds)
    {
        GameMenuCategories.CategoryBox = Ds;
        if (Ds == null || GameMenuCategories.Categories.Count == 0)
            return;
        Ds.use_scroll = GameMenuCategories.ShouldScrollCategories;
        var height = Ds.h / GameMenuCategories.CategoryRowDivisor();
        foreach (var reg in GameMenuCategories.Categories)
        {
            var name = "categ_" + (int)reg.Value;
            Ds.addButton(new DsnDataButton
            {
                name = name,
                title = name,
                skin_title = CLAPI.Localization.Text(reg.DisplayName),
                w = Ds.use_w,
                h = height,
            });
            Ds.Br();
        }
    }
}
