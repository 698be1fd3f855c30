/*
 * The lookups RecipeIngredientBuilder needs from the game, kept generic so the builder never names
 * a game type. A Find method returns the type's default value when nothing matches.
 */
namespace CradleLoader.Crafting;

using System.Collections.Generic;

internal interface ICraftIngredientResolver<TItem, TRecipe, TCategory, TItemCategory>
{
    TItem FindItem(string key);

    TRecipe FindRecipe(string key);

    bool IsRecipeCategory(string name);

    bool IsItemCategory(string name);

    TCategory MakeCategory(IReadOnlyList<string> names);

    TItemCategory MakeItemCategory(IReadOnlyList<string> names);
}
