/*
 * Handles a one-argument event row that unlocks an installed crafting recipe. Handle builds the
 * location suffix once and runs Run inside a catch that reports any exception together with that
 * location. Run checks the key, whether it is installed and the unlock result, and warns instead
 * of throwing.
 */
namespace CradleLoader.Events;

using System;
using CradleLoader;
using XX;

/// <summary>
/// The `CL_RECIPE_UNLOCK` command — one row that teaches a recipe, without writing an
/// event.
///
/// One row teaches the recipe: <c>CL_RECIPE_UNLOCK&lt;tab&gt;ModId_with_underscores__RecipeId</c>.
/// Backed by <see cref="CLAPI.Crafting">the crafting layer</see>.
/// </summary>
internal static class RecipeUnlockCommand
{
    internal static void Handle(StringHolder r)
    {
        string where = EventLine.At(EventLine.Where(r));
        try { Run(r, where); }
        catch (Exception e) { CLAPI.Errors.Report(e, "CL_RECIPE_UNLOCK" + where); }
    }

    private static void Run(StringHolder r, string where)
    {
        string key = r._1;
        if (string.IsNullOrEmpty(key))
        {
            EventLog.Warn("CL_RECIPE_UNLOCK needs: CL_RECIPE_UNLOCK <recipe key>" + where);
            return;
        }

        // Say so rather than doing nothing on an unknown key.
        if (!CLAPI.Crafting.IsInstalled(key))
        {
            EventLog.Warn($"CL_RECIPE_UNLOCK: no installed recipe with key '{key}'. A mod's recipe key is ModId_with_underscores__RecipeId" + where + ".");
            return;
        }
        // A failed Unlock is warned about only when the recipe is still not unlocked afterwards,
        // so a recipe that was already known passes silently.
        if (!CLAPI.Crafting.Unlock(key) && !CLAPI.Crafting.IsUnlocked(key))
            EventLog.Warn($"CL_RECIPE_UNLOCK: could not give the recipe book for '{key}' (no world is running?)" + where + ".");
    }
}
