/*
 * After the game's MGC.setMagic creates a magic item, a Harmony postfix starts the spell script of
 * a custom magic's kind; the game's own kinds pass untouched.
 */
namespace CradleLoader.Magic.Game;

using HarmonyLib;
using nel;

[HarmonyPatch(typeof(MGContainer), nameof(MGContainer.setMagic))]
static class Patch_MGContainer_setMagic
{
    [HarmonyPostfix]
    static void Postfix(MagicItem __result)
    {
        MagicRegistration registration = __result == null ? null : MagicRegistry.Find(__result.kind);
        if (registration != null)
            MagicModule.Run(registration, __result);
    }
}
