/*
 * A thin public face over the crafting side that holds no state of its own. Key building is
 * forwarded to CctDocument.RuntimeKey, and lookup and unlock calls go to CraftingStore. Results
 * therefore follow the game's current recipe list and world storage at the moment of each call.
 */
namespace CradleLoader.Crafting;

using CradleLoader.Crafting.Authoring;

/// <summary>Getter and methods for the crafting API.
/// Recipe keys are the game's: an authored recipe is "{mod}:{recipe-id}".</summary>
public sealed class CraftingAPI
{
    /// <summary>
    /// Internal, so instances come only from inside this assembly and mods use the one they are
    /// handed.
    /// </summary>
    internal CraftingAPI() { }

    /// <summary>The runtime key an authored recipe gets: "{mod}:{recipe-id}".</summary>
    public string KeyOf(string modId, string recipeId) =>
        CctDocument.RuntimeKey(modId, recipeId);

    /// <summary>True if the recipe is among the game's installed recipes.</summary>
    public bool IsInstalled(string recipeKey) =>
        CraftingStore.FindRecipe(recipeKey) != null;

    /// <summary>Is the recipe's book held by the precious storage?
    /// False before world start (no world precious storage).</summary>
    public bool IsUnlocked(string recipeKey) => CraftingStore.IsUnlocked(recipeKey);

    /// <summary>Grant the recipe by putting its book into the precious storage.
    /// True if held afterwards. False while no world precious storage is active,
    /// if the key or its book is unknown, or if the book is already held.</summary>
    public bool Unlock(string recipeKey) => CraftingStore.Unlock(recipeKey);
}
