/*
 * Turns an authored recipe's ingredients into resolved ingredient values while staying free of
 * game types. Every lookup goes through a resolver and is generic over item, recipe and category
 * types. Regular ingredients come first. Each OR choice then appends its options and records where
 * its group starts. A target that cannot be resolved adds an error and is left out, so the result
 * is usable only when Errors is empty.
 */
namespace CradleLoader.Crafting;

using System;
using System.Collections.Generic;
using System.Linq;
using CradleLoader.Crafting.Authoring;

/// <summary>One resolved RCP ingredient. The object types come from the API
/// adapter; the shared installer copies these values into game ingredients.</summary>
internal sealed class CraftIngredient<TItem, TRecipe, TCategory, TItemCategory>
{
    public TItem Item;
    public TRecipe Recipe;
    public TCategory Category;
    public TItemCategory ItemCategory;
    /// <summary>
    /// Taken from Influence, or 1 when none is given.
    /// </summary>
    public float Power;
    public int Need;
    /// <summary>
    /// Need plus Extra; Need 2 and Extra 3 give Max 5.
    /// </summary>
    public int Max;
    public int Grade;
    /// <summary>
    /// Position in Ingredients, assigned before adding; a failed ingredient is not added, so the
    /// next one reuses that index and indexes stay contiguous.
    /// </summary>
    public int Index;
    /// <summary>NameRule as RCP reads it: -2 is the game's default.</summary>
    public int NameId;
    public bool AllocOverQuantity;
}

/// <summary>A resolved ingredient list: either usable or explaining why not.</summary>
internal sealed class CraftIngredients<TItem, TRecipe, TCategory, TItemCategory>
{
    public readonly List<CraftIngredient<TItem, TRecipe, TCategory, TItemCategory>> Ingredients = new();
    /// <summary>
    /// For each choice, the index in Ingredients where its options begin. Example: two regular
    /// ingredients and one choice of two options give splitter 2, with options at 2 and 3.
    /// </summary>
    public readonly List<int> OrSplitters = new();
    public readonly List<string> Errors = new();
    public bool Ok => Errors.Count == 0;
}

internal static class RecipeIngredientBuilder
{
    /// <summary>NameRule's own default inside RCP.</summary>
    public const int DefaultNameRule = -2;

    /// <summary>Resolve every regular ingredient and OR option. Every unknown target
    /// is recorded as an error.</summary>
    public static CraftIngredients<TItem, TRecipe, TCategory, TItemCategory> Build<TItem, TRecipe, TCategory, TItemCategory>(
        CctRecipe recipe,
        string modId,
        ICraftIngredientResolver<TItem, TRecipe, TCategory, TItemCategory> resolver)
    {
        var result = new CraftIngredients<TItem, TRecipe, TCategory, TItemCategory>();

        foreach (CctIngredient ingredient in recipe.Ingredients)
            Add(result, ingredient, modId, resolver);

        foreach (CctChoice choice in recipe.Choices)
        {
            // Recorded before the options are added, so it points at the choice's first option
            // even when an earlier ingredient failed.
            result.OrSplitters.Add(result.Ingredients.Count);
            foreach (CctIngredient option in choice.Options)
                Add(result, option, modId, resolver);
        }

        return result;
    }

    private static void Add<TItem, TRecipe, TCategory, TItemCategory>(
        CraftIngredients<TItem, TRecipe, TCategory, TItemCategory> result,
        CctIngredient ingredient,
        string modId,
        ICraftIngredientResolver<TItem, TRecipe, TCategory, TItemCategory> resolver)
    {
        // A null target becomes empty, so it fails lookup with an error message instead of a null
        // name.
        string target = ingredient.Target ?? "";

        var v = new CraftIngredient<TItem, TRecipe, TCategory, TItemCategory>
        {
            Need = ingredient.Need,
            Max = ingredient.Need + ingredient.Extra,
            Grade = ingredient.Grade,
            Index = result.Ingredients.Count,
            Power = ingredient.Influence ?? 1f,
            NameId = ingredient.NameRule ?? DefaultNameRule,
            AllocOverQuantity = ingredient.NoOverfillPenalty,
        };

        bool ok = true;
        switch (ingredient.TargetKind)
        {
            case CctTargetKind.Item:
                v.Item = resolver.FindItem(target);
                // The default value is the not-found sign; for a reference type that means null.
                if (EqualityComparer<TItem>.Default.Equals(v.Item, default))
                {
                    result.Errors.Add($"item '{target}' does not exist");
                    ok = false;
                }
                break;

            case CctTargetKind.Category:
                // Every name must be known; the category is built only if all pass.
                ok = TryCategoryNames(target, resolver.IsRecipeCategory,
                    "food category", result.Errors, out string[] nutri);
                if (ok)
                    v.Category = resolver.MakeCategory(nutri);
                break;

            case CctTargetKind.ItemCategory:
                ok = TryCategoryNames(target, resolver.IsItemCategory,
                    "item category", result.Errors, out string[] cate);
                if (ok)
                    v.ItemCategory = resolver.MakeItemCategory(cate);
                break;

            case CctTargetKind.Recipe:
                // This mod's prefixed key is tried first, then the bare key.
                v.Recipe = resolver.FindRecipe(CctDocument.RuntimeKey(modId, target));
                if (EqualityComparer<TRecipe>.Default.Equals(v.Recipe, default))
                    v.Recipe = resolver.FindRecipe(target);
                if (EqualityComparer<TRecipe>.Default.Equals(v.Recipe, default))
                {
                    result.Errors.Add(
                        $"recipe '{target}' does not exist "
                        + "(looked for this mod's recipe first, then the game's and other mods' keys)");
                    ok = false;
                }
                break;

            default:
                result.Errors.Add($"unknown target kind {ingredient.TargetKind}");
                ok = false;
                break;
        }

        // A failed ingredient leaves only its error behind, which makes Ok false for the whole
        // list.
        if (ok)
            result.Ingredients.Add(v);
    }

    private static bool TryCategoryNames(
        string value,
        Func<string, bool> known,
        string what,
        List<string> errors,
        out string[] names)
    {
        // An empty result means the target named no category at all.
        names = CctCategories.Split(value);
        if (names.Length == 0)
        {
            errors.Add($"{what} is empty");
            return false;
        }

        bool ok = true;
        // Every name is checked instead of stopping at the first unknown, so all unknown names are
        // reported at once.
        foreach (string name in names)
        {
            if (!known(name))
            {
                errors.Add($"unknown {what} '{name}'");
                ok = false;
            }
        }
        return ok;
    }
}
