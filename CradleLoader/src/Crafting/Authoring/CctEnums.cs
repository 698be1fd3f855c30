/*
 * The names a .cct table uses in its Kind, Unlock and ingredient target attributes, and the two
 * severities of a validation diagnostic. The Reader parses these names and ToXml writes them back,
 * so the member names are the text of the format.
 */
namespace CradleLoader.Crafting.Authoring;

/// <summary>
/// Which game table a recipe goes to. Cook is 0, so a Recipe without Kind is a cooking recipe.
/// </summary>
public enum CctRecipeKind
{
    Cook,
    Alchemy,
    Aroma,
    Actihol,
}

/// <summary>Book: learned by reading its recipe book; Start: granted when a world starts.</summary>
public enum CctUnlock
{
    Book,
    Start,
}

/// <summary>
/// What an ingredient's target names; each member's name is also its attribute name on
/// &lt;Ingredient&gt;.
/// </summary>
public enum CctTargetKind
{
    Item,
    Category,
    ItemCategory,
    Recipe,
}

public enum CctSeverity
{
    Error,
    Warning,
}
