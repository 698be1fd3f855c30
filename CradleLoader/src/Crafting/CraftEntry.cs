/*
 * A mutable record built by CraftRegistry. Identity fields are set when the table is read.
 * Rejected, State, Reason and Warnings are set during validation.
 */
namespace CradleLoader.Crafting;

using System.Collections.Generic;
using System.Reflection;
using CradleLoader.Crafting.Authoring;

/// <summary>One authored recipe as found by the registry.</summary>
internal sealed class CraftEntry
{
    public string ModId;
    public Assembly Owner;
    public string TableName;
    public string RecipeId;
    /// <summary>
    /// Null when the recipe's Id fails CctDocument.IsValidId, and such an entry always ends up
    /// rejected.
    /// </summary>
    public string Key;
    public CctRecipe Recipe;
    public CraftState State;
    public string Reason;
    public bool Rejected;
    public readonly List<string> Warnings = new();
}
