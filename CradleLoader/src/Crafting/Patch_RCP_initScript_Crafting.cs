/*
 * After the game's RCP.initScript runs, a Harmony postfix installs custom recipes through
 * CLAPI.Errors.Guard.
 */
namespace CradleLoader.Crafting;

using HarmonyLib;
using nel;

[HarmonyPatch(typeof(RCP), "initScript")]
static class Patch_RCP_initScript_Crafting
{
    [HarmonyPostfix]
    static void Postfix()
    {
        CLAPI.Errors.Guard(RecipeInstaller.Install, "installing custom recipes");
    }
}
