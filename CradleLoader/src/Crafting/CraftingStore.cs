/*
 * A recipe counts as unlocked when the precious storage holds at least one of its book item, whose
 * id is "Recipe_" plus the runtime key. Every operation first reads Precious, which is null
 * outside an active world. Before a world starts, every check therefore reports false and every
 * write does nothing. GrantStartRecipes reads the registry's installed entries marked Start and
 * unlocks each one that is still missing.
 */
namespace CradleLoader.Crafting;

using System.Linq;
using CradleLoader.API;
using CradleLoader.Crafting.Authoring;
using nel;

/// <summary>Lookup, unlock and grant operations for crafting. Unlock state lives in the
/// precious storage like the game's book items, one item per recipe.</summary>
internal static class CraftingStore
{
    /// <summary>The installed runtime recipe for a fully qualified key. Null when
    /// no recipe list exists, or for an unknown key.</summary>
    internal static RCP.Recipe FindRecipe(string key) =>
        string.IsNullOrEmpty(key) ? null
            : RCP.ARp?.FirstOrDefault(r => r.key == key);

    /// <summary>The current world's storage, or null while no world is running.</summary>
    private static ItemStorage Precious =>
        GameSessionRuntime.IsWorldActive ? GameBinding.PreciousStorage : null;

    /// <summary>
    /// Example: key "mymod:bread" looks up the item "Recipe_mymod:bread".
    /// </summary>
    private static NelItem BookOf(string key) => NelItem.GetById("Recipe_" + key, true);

    internal static bool IsUnlocked(string key)
    {
        ItemStorage ps = Precious;
        NelItem book = string.IsNullOrEmpty(key) ? null : BookOf(key);
        // A missing storage, an empty key or an unknown book all count as locked rather than
        // failing.
        return ps != null && book != null && ps.getCount(book, -1) > 0;
    }

    internal static bool Unlock(string key)
    {
        ItemStorage ps = Precious;
        // A book item alone is not enough; the key must also name a recipe in the installed list.
        if (ps == null || FindRecipe(key) == null)
            return false;

        NelItem book = BookOf(key);
        if (book == null || ps.getCount(book, -1) > 0)
            return false;

        ps.Add(book, 1, 0, true, true);
        // The count is read again after Add, so true means the storage really holds the book.
        return ps.getCount(book, -1) > 0;
    }

    /// <summary>Put the book of every installed "Start" recipe that is not held yet
    /// into the precious storage.</summary>
    internal static void GrantStartRecipes()
    {
        // Outside an active world nothing is granted, and the registry is not read.
        if (Precious == null)
            return;

        foreach (CraftEntry entry in CraftRegistry.Entries
            .Where(e => e.State == CraftState.Installed && e.Recipe.Unlock == CctUnlock.Start))
        {
            // Unlock also refuses held books, so a book is never added twice.
            if (!IsUnlocked(entry.Key))
                Unlock(entry.Key);
        }
    }
}
