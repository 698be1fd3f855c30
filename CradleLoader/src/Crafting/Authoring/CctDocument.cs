/*
 * Turns .cct XML text into an in-memory list of recipes, writes that list back out as XML, and
 * checks the recipes against the rules the game needs. Parse checks the root element and Format,
 * then passes each Recipe element to the nested Reader. Reader rejects unknown attributes and
 * elements and parses numbers, booleans and enum names with the invariant culture, throwing
 * CctFormatException with the source name and line. ToXml walks the same model and leaves out
 * attributes that hold the Reader's default. Validate runs separately and never throws; it
 * collects CctDiagnostic items, using CctCategories for the known names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace CradleLoader.Crafting.Authoring;

/// <summary>A .cct file: an ordered collection of complete recipe definitions.</summary>
public sealed class CctDocument
{
    /// <summary>
    /// The only Format that Parse accepts; a missing Format attribute counts as this value.
    /// </summary>
    public const int CurrentFormat = 1;
    public const string Extension = ".cct";
    public const string RootName = "CraftTable";
    /// <summary>
    /// Upper bound for an ingredient's Grade in CheckIngredient, so the valid range is 0 to 4
    /// inclusive.
    /// </summary>
    public const int MaxGrade = 4;

    /// <summary>
    /// The whole string must be ASCII letters, digits or '_'; CultureInvariant keeps the ranges
    /// independent of the current culture.
    /// </summary>
    private static readonly Regex IdPattern = new("^[A-Za-z0-9_]+$", RegexOptions.CultureInvariant);

    public int Format { get; set; } = CurrentFormat;
    public List<CctRecipe> Recipes { get; } = new();

    /// <summary>The key for a mod's recipe: the mod id with every other character replaced by '_', then "__" and the recipe id.</summary>
    public static string RuntimeKey(string modId, string recipeId) =>
        Regex.Replace(modId ?? "", "[^A-Za-z0-9_]", "_") + "__" + recipeId;

    /// <summary>
    /// Null and empty fail before the regex runs; for example "soup_2" passes and "soup-2" fails.
    /// </summary>
    public static bool IsValidId(string id) => !string.IsNullOrEmpty(id) && IdPattern.IsMatch(id);

    /// <summary>Parse a .cct document. Throws <see cref="CctFormatException"/> (a <see cref="FormatException"/>) on malformed XML or unknown vocabulary.</summary>
    public static CctDocument Parse(string xml, string sourceName = Extension)
    {
        // Whitespace-only input is reported as empty here instead of surfacing as an XML parse
        // error.
        if (string.IsNullOrWhiteSpace(xml)) throw new CctFormatException(sourceName + " is empty.");
        XDocument document;
        // SetLineInfo keeps line numbers on nodes so that Reader.Error can add "(line)" after the
        // source name.
        try { document = XDocument.Parse(xml, LoadOptions.SetLineInfo); }
        catch (XmlException ex) { throw new CctFormatException(sourceName + ": " + ex.Message, ex); }

        XElement? root = document.Root;
        // Only LocalName is compared, so a root element in a namespace is still accepted.
        if (root == null || root.Name.LocalName != RootName)
            throw new CctFormatException(sourceName + ": the root element must be <" + RootName + ">.");

        Reader reader = new(sourceName);
        // Runs before Format is read, so an unknown root attribute fails first.
        reader.OnlyAttributes(root, "Format");
        // A missing Format becomes CurrentFormat; a non-integer Format throws from Reader.Int
        // before the version check.
        CctDocument result = new() { Format = reader.Int(root, "Format") ?? CurrentFormat };
        if (result.Format != CurrentFormat)
            throw new CctFormatException(sourceName + ": unsupported .cct format " + result.Format + "; expected " + CurrentFormat + ".");

        // Only child elements are visited, so text and comments between recipes are ignored, and
        // recipes keep document order.
        foreach (XElement element in root.Elements())
        {
            // Any element other than Recipe aborts the whole parse; no partial document is
            // returned.
            if (element.Name.LocalName != "Recipe") throw reader.Error(element, "unknown element <" + element.Name.LocalName + ">");
            result.Recipes.Add(reader.Recipe(element));
        }
        return result;
    }

    /// <summary>Write the document. Attributes that use their default value are omitted.</summary>
    public string ToXml()
    {
        // Format is always written, even when it holds the current value.
        XElement root = new(RootName, new XAttribute("Format", Format));
        foreach (CctRecipe recipe in Recipes)
        {
            // Id, Kind and Unlock are always written; a null Id becomes an empty attribute, which
            // Validate reports as an empty Id.
            XElement element = new("Recipe", new XAttribute("Id", recipe.Id ?? ""), new XAttribute("Kind", recipe.Kind), new XAttribute("Unlock", recipe.Unlock));
            AddOptional(element, "BookPrice", recipe.BookPrice);
            AddOptional(element, "Cost", recipe.Cost);
            AddOptional(element, "AfterPrice", recipe.AfterPrice);
            AddOptional(element, "CostReduceRatio", recipe.CostReduceRatio);
            AddOptional(element, "Stockable", recipe.Stockable);
            // Flags are written only when true, because Reader.Bool reads a missing attribute as
            // false.
            if (recipe.DoNotRot) element.Add(new XAttribute("DoNotRot", "true"));
            if (recipe.IsWater) element.Add(new XAttribute("IsWater", "true"));
            if (recipe.EdibleInBattle) element.Add(new XAttribute("EdibleInBattle", "true"));
            // Empty texts are left out; Reader.NullIfEmpty would read them back as null anyway.
            if (!string.IsNullOrEmpty(recipe.Title)) element.Add(new XAttribute("Title", recipe.Title));
            if (!string.IsNullOrEmpty(recipe.Description)) element.Add(new XAttribute("Description", recipe.Description));

            // Result is written only when there is a ResultItem, so a ResultCount without an item
            // is dropped.
            if (!string.IsNullOrEmpty(recipe.ResultItem))
            {
                XElement result = new("Result", new XAttribute("Item", recipe.ResultItem));
                // Count is left out at 1, which is the Reader's default.
                if (recipe.ResultCount != 1) result.Add(new XAttribute("Count", recipe.ResultCount.ToString(CultureInfo.InvariantCulture)));
                element.Add(result);
            }
            foreach (CctIngredient ingredient in recipe.Ingredients) element.Add(IngredientXml(ingredient));
            foreach (CctChoice choice in recipe.Choices)
                element.Add(new XElement("Choice", choice.Options.Select(IngredientXml)));
            root.Add(element);
        }
        // XDocument.ToString leaves out the declaration, so it is prefixed by hand; the text ends
        // with a newline.
        return new XDocument(new XDeclaration("1.0", "utf-8", null), root).Declaration + "\n" + root + "\n";
    }

    private static XElement IngredientXml(CctIngredient ingredient)
    {
        // The attribute name is the enum member name: TargetKind Category with Target "MEAT" gives
        // Category="MEAT", which is the name Reader.Ingredient looks for.
        XElement element = new("Ingredient", new XAttribute(ingredient.TargetKind.ToString(), ingredient.Target ?? ""));
        // Need is left out at 1, Extra and Grade at 0, which match the Reader's defaults.
        if (ingredient.Need != 1) element.Add(new XAttribute("Need", ingredient.Need.ToString(CultureInfo.InvariantCulture)));
        if (ingredient.Extra != 0) element.Add(new XAttribute("Extra", ingredient.Extra.ToString(CultureInfo.InvariantCulture)));
        if (ingredient.NoOverfillPenalty) element.Add(new XAttribute("NoOverfillPenalty", "true"));
        AddOptional(element, "Influence", ingredient.Influence);
        if (ingredient.Grade != 0) element.Add(new XAttribute("Grade", ingredient.Grade.ToString(CultureInfo.InvariantCulture)));
        AddOptional(element, "NameRule", ingredient.NameRule);
        return element;
    }

    /// <summary>
    /// A null value means the attribute is absent, so nothing is written.
    /// </summary>
    private static void AddOptional(XElement element, string name, int? value)
    { if (value != null) element.Add(new XAttribute(name, value.Value.ToString(CultureInfo.InvariantCulture))); }

    /// <summary>
    /// The "R" format writes a float that parses back to the same value, and the invariant culture
    /// keeps '.' as the decimal separator.
    /// </summary>
    private static void AddOptional(XElement element, string name, float? value)
    { if (value != null) element.Add(new XAttribute(name, value.Value.ToString("R", CultureInfo.InvariantCulture))); }

    // ------------------------------------------------------------------ validation

    /// <summary>Semantic checks the game needs.</summary>
    public List<CctDiagnostic> Validate()
    {
        // Errors and warnings share this list and differ only in Severity; every recipe is checked
        // even after errors.
        List<CctDiagnostic> diagnostics = new();
        // Ordinal comparison, so ids that differ only in case count as different.
        HashSet<string> seenIds = new(StringComparer.Ordinal);
        for (int index = 0; index < Recipes.Count; index++)
        {
            CctRecipe recipe = Recipes[index];
            // Messages start with the Id or, if it is empty, the 1-based position: an unnamed
            // third recipe gives "recipe #3: Id is empty.".
            void Error(string message) => diagnostics.Add(new(CctSeverity.Error, recipe.Id, (string.IsNullOrEmpty(recipe.Id) ? "recipe #" + (index + 1) : recipe.Id) + ": " + message));
            void Warning(string message) => diagnostics.Add(new(CctSeverity.Warning, recipe.Id, (string.IsNullOrEmpty(recipe.Id) ? "recipe #" + (index + 1) : recipe.Id) + ": " + message));

            // Only the first failing Id rule is reported, and an invalid Id never enters seenIds,
            // so two identical invalid ids each get only the format error.
            if (string.IsNullOrEmpty(recipe.Id)) Error("Id is empty.");
            else if (!IsValidId(recipe.Id)) Error("Id may only contain letters, digits and '_'.");
            else if (!seenIds.Add(recipe.Id)) Error("Id is used by another recipe in this file.");

            // Alchemy recipes must have a Result; every other Kind must not have one.
            if (recipe.Kind == CctRecipeKind.Alchemy)
            {
                if (string.IsNullOrEmpty(recipe.ResultItem)) Error("an Alchemy recipe needs a Result item.");
                if (!string.IsNullOrEmpty(recipe.Title)) Warning("Title is ignored for Alchemy recipes; the game shows the result item's name.");
            }
            else
            {
                if (!string.IsNullOrEmpty(recipe.ResultItem)) Error("only Alchemy recipes have a Result; " + recipe.Kind + " recipes make a dish from their ingredients.");
                if (string.IsNullOrEmpty(recipe.Title)) Warning("no Title; the game will show the missing text key as the name.");
            }

            // The whitespace check on the Result item applies whatever the Kind.
            if (!string.IsNullOrEmpty(recipe.ResultItem) && !IsKey(recipe.ResultItem))
                Error("Result item '" + recipe.ResultItem + "' cannot contain spaces.");
            if (recipe.ResultCount < 1) Error("Result Count must be at least 1.");
            // Lifted comparisons on a null value are false, so absent prices, Stockable and
            // CostReduceRatio all pass these checks.
            if (recipe.BookPrice < 0) Error("BookPrice cannot be negative.");
            if (recipe.Cost < 0) Error("Cost cannot be negative.");
            if (recipe.AfterPrice < 0) Error("AfterPrice cannot be negative.");
            if (recipe.Stockable < 1) Error("Stockable must be at least 1.");
            // NaN is false for <= 0, so it needs its own test; a null value becomes 0f only for
            // IsNaN and passes, while an actual 0 fails.
            if (recipe.CostReduceRatio <= 0 || float.IsNaN(recipe.CostReduceRatio ?? 0f)) Error("CostReduceRatio must be greater than 0.");

            if (recipe.Ingredients.Count == 0 && recipe.Choices.Count == 0) Error("the recipe has no ingredients.");
            // Passing the local Error gives CheckIngredient's messages this recipe's prefix.
            foreach (CctIngredient ingredient in recipe.Ingredients) CheckIngredient(ingredient, recipe, Error);
            for (int c = 0; c < recipe.Choices.Count; c++)
            {
                CctChoice choice = recipe.Choices[c];
                if (choice.Options.Count == 0) Error("choice group #" + (c + 1) + " is empty.");
                else if (choice.Options.Count == 1) Warning("choice group #" + (c + 1) + " has only one option; it works like a normal ingredient.");
                foreach (CctIngredient option in choice.Options) CheckIngredient(option, recipe, Error);
            }
        }
        return diagnostics;
    }

    private static void CheckIngredient(CctIngredient ingredient, CctRecipe recipe, Action<string> error)
    {
        // The message prefix looks like "ingredient Item='salt'".
        string what = "ingredient " + ingredient.TargetKind + "='" + (ingredient.Target ?? "") + "'";
        // Item and Recipe targets must be non-blank keys with no whitespace; Category and
        // ItemCategory targets must name only known categories.
        switch (ingredient.TargetKind)
        {
            case CctTargetKind.Item:
                if (!IsKey(ingredient.Target ?? "")) error(what + ": the item key is empty or contains spaces.");
                break;
            case CctTargetKind.Recipe:
                if (!IsKey(ingredient.Target ?? "")) error(what + ": the recipe key is empty or contains spaces.");
                else if (ingredient.Target == recipe.Id) error(what + ": a recipe cannot use itself.");
                break;
            case CctTargetKind.Category:
                // Unknown yields "" for a blank target, so an empty Category reports unknown
                // category ''.
                foreach (string category in CctCategories.Unknown(ingredient.Target ?? "", CctCategories.RecipeCategories))
                    error(what + ": unknown category '" + category + "'. Known: " + string.Join(", ", CctCategories.RecipeCategories) + ".");
                break;
            case CctTargetKind.ItemCategory:
                foreach (string category in CctCategories.Unknown(ingredient.Target ?? "", CctCategories.ItemCategories))
                    error(what + ": unknown item category '" + category + "'. Known: " + string.Join(", ", CctCategories.ItemCategories) + ".");
                break;
        }
        if (ingredient.Need < 0) error(what + ": Need cannot be negative.");
        if (ingredient.Extra < 0) error(what + ": Extra cannot be negative.");
        // Both may be zero only as an error; Need 0 with Extra 2 is accepted.
        if (ingredient.Need == 0 && ingredient.Extra == 0) error(what + ": Need and Extra are both 0, so it can never be used.");
        if (ingredient.Grade < 0 || ingredient.Grade > MaxGrade) error(what + ": Grade must be between 0 and " + MaxGrade + ".");
        // Like CostReduceRatio, a null value passes, but here 0 is allowed.
        if (ingredient.Influence < 0 || float.IsNaN(ingredient.Influence ?? 0f)) error(what + ": Influence cannot be negative.");
        // Null is allowed and left to the loader; set values must be -1 or more.
        if (ingredient.NameRule < -1) error(what + ": NameRule must be -1 (not used), 0 or more; leave it empty to number it automatically.");
    }

    /// <summary>
    /// Any whitespace character anywhere, including tabs and newlines, makes the value invalid.
    /// </summary>
    private static bool IsKey(string value) => !string.IsNullOrEmpty(value) && !value.Any(char.IsWhiteSpace);

    #region Reader

    /// <summary>
    /// Holds the source name used in every message; Parse creates one per call.
    /// </summary>
    private sealed class Reader
    {
        private readonly string source;
        internal Reader(string source) => this.source = source;

        internal CctFormatException Error(XObject node, string message)
        {
            // With line info the prefix becomes like "recipes.cct(12)"; nodes built in code have
            // no line info and get no location.
            string location = node is IXmlLineInfo info && info.HasLineInfo() ? "(" + info.LineNumber + ")" : "";
            return new CctFormatException(source + location + ": " + message + ".");
        }

        internal void OnlyAttributes(XElement element, params string[] names)
        {
            foreach (XAttribute attribute in element.Attributes())
            {
                // Namespace declarations such as xmlns are skipped so they never count as unknown
                // attributes.
                if (attribute.IsNamespaceDeclaration) continue;
                // Names are matched by local name and with case, so "id" is rejected where "Id" is
                // expected.
                if (Array.IndexOf(names, attribute.Name.LocalName) < 0)
                    throw Error(attribute, "<" + element.Name.LocalName + "> has no attribute '" + attribute.Name.LocalName + "'");
            }
        }

        internal CctRecipe Recipe(XElement node)
        {
            // This list must stay in step with the attributes read below and written by ToXml; a
            // new attribute must be added to all three.
            OnlyAttributes(node, "Id", "Kind", "Unlock", "BookPrice", "Cost", "AfterPrice", "CostReduceRatio", "Stockable", "DoNotRot", "IsWater", "EdibleInBattle", "Title", "Description");
            CctRecipe recipe = new()
            {
                Id = (string?)node.Attribute("Id") ?? "",
                Kind = Enum<CctRecipeKind>(node, "Kind") ?? default,
                Unlock = Enum<CctUnlock>(node, "Unlock") ?? CctUnlock.Book,
                BookPrice = Int(node, "BookPrice"),
                Cost = Int(node, "Cost"),
                AfterPrice = Int(node, "AfterPrice"),
                CostReduceRatio = Float(node, "CostReduceRatio"),
                Stockable = Int(node, "Stockable"),
                DoNotRot = Bool(node, "DoNotRot"),
                IsWater = Bool(node, "IsWater"),
                EdibleInBattle = Bool(node, "EdibleInBattle"),
                Title = NullIfEmpty((string?)node.Attribute("Title")),
                Description = NullIfEmpty((string?)node.Attribute("Description")),
            };
            // A second Result throws instead of silently replacing the first.
            bool sawResult = false;
            foreach (XElement child in node.Elements())
            {
                switch (child.Name.LocalName)
                {
                    case "Result":
                        if (sawResult) throw Error(child, "a recipe can have only one <Result>");
                        sawResult = true;
                        OnlyAttributes(child, "Item", "Count");
                        recipe.ResultItem = NullIfEmpty((string?)child.Attribute("Item"));
                        // Count defaults to 1, and a Result without Item leaves ResultItem null
                        // while still setting the count.
                        recipe.ResultCount = Int(child, "Count") ?? 1;
                        break;
                    case "Ingredient":
                        recipe.Ingredients.Add(Ingredient(child));
                        break;
                    case "Choice":
                        // Passing no names rejects every attribute on Choice.
                        OnlyAttributes(child);
                        CctChoice choice = new();
                        // Only element children count; text inside Choice is ignored.
                        foreach (XElement option in child.Elements())
                        {
                            if (option.Name.LocalName != "Ingredient") throw Error(option, "<Choice> can only contain <Ingredient>");
                            choice.Options.Add(Ingredient(option));
                        }
                        recipe.Choices.Add(choice);
                        break;
                    default:
                        throw Error(child, "unknown element <" + child.Name.LocalName + "> in <Recipe>");
                }
            }
            return recipe;
        }

        private CctIngredient Ingredient(XElement node)
        {
            OnlyAttributes(node, "Item", "Category", "ItemCategory", "Recipe", "Need", "Extra", "NoOverfillPenalty", "Influence", "Grade", "NameRule");
            // Exactly one target attribute may be present: none or two (for example both Item and
            // Category) throws.
            List<CctTargetKind> present = new[] { CctTargetKind.Item, CctTargetKind.Category, CctTargetKind.ItemCategory, CctTargetKind.Recipe }
                .Where(kind => node.Attribute(kind.ToString()) != null).ToList();
            if (present.Count != 1) throw Error(node, "<Ingredient> needs exactly one of Item, Category, ItemCategory or Recipe");
            CctTargetKind kind = present[0];
            return new CctIngredient
            {
                TargetKind = kind,
                Target = ((string)node.Attribute(kind.ToString())!).Trim(),
                Need = Int(node, "Need") ?? 1,
                Extra = Int(node, "Extra") ?? 0,
                NoOverfillPenalty = Bool(node, "NoOverfillPenalty"),
                Influence = Float(node, "Influence"),
                Grade = Int(node, "Grade") ?? 0,
                NameRule = Int(node, "NameRule"),
            };
        }

        internal int? Int(XElement element, string name)
        {
            XAttribute? attribute = element.Attribute(name);
            if (attribute == null) return null;
            // The value is trimmed and parsed with the invariant culture, so a sign is allowed but
            // decimals, thousands separators and out-of-range numbers all throw.
            if (!int.TryParse(attribute.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                throw Error(attribute, name + " must be a whole number, not '" + attribute.Value + "'");
            return value;
        }

        private float? Float(XElement element, string name)
        {
            XAttribute? attribute = element.Attribute(name);
            if (attribute == null) return null;
            // NumberStyles.Float accepts exponents such as "1e-2"; NaN and infinity are rejected
            // even though they parse.
            if (!float.TryParse(attribute.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) || float.IsNaN(value) || float.IsInfinity(value))
                throw Error(attribute, name + " must be a number, not '" + attribute.Value + "'");
            return value;
        }

        private bool Bool(XElement element, string name)
        {
            XAttribute? attribute = element.Attribute(name);
            if (attribute == null) return false;
            // Only lowercase "true" or "false" after trimming; "True" or "1" throws.
            switch (attribute.Value.Trim())
            {
                case "true": return true;
                case "false": return false;
                default: throw Error(attribute, name + " must be true or false, not '" + attribute.Value + "'");
            }
        }

        private T? Enum<T>(XElement element, string name) where T: struct
        {
            XAttribute? attribute = element.Attribute(name);
            if (attribute == null) return null;
            string value = attribute.Value.Trim();
            // Requiring a leading letter stops numeric text like "2" that Enum.TryParse would
            // accept, IsDefined rejects values that match no member, and matching is
            // case-sensitive.
            if (value.Length > 0 && char.IsLetter(value[0]) && System.Enum.TryParse<T>(value, false, out T parsed) && System.Enum.IsDefined(typeof(T), parsed)) return parsed;
            throw Error(attribute, name + " must be one of " + string.Join(", ", System.Enum.GetNames(typeof(T))) + ", not '" + attribute.Value + "'");
        }

        /// <summary>
        /// Blank or whitespace-only text becomes null; other text is trimmed.
        /// </summary>
        private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    #endregion
}

/// <summary>
/// Nullable numbers mean "not given": ToXml leaves them out and Validate skips their range checks;
/// the other defaults match the Reader's.
/// </summary>
public sealed class CctRecipe
{
    public string Id { get; set; } = "";
    public CctRecipeKind Kind { get; set; }
    public CctUnlock Unlock { get; set; } = CctUnlock.Book;
    public int? BookPrice { get; set; }
    public int? Cost { get; set; }
    public int? AfterPrice { get; set; }
    public float? CostReduceRatio { get; set; }
    public int? Stockable { get; set; }
    public bool DoNotRot { get; set; }
    public bool IsWater { get; set; }
    public bool EdibleInBattle { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? ResultItem { get; set; }
    public int ResultCount { get; set; } = 1;
    public List<CctIngredient> Ingredients { get; } = new();
    public List<CctChoice> Choices { get; } = new();
}

/// <summary>A choice group of alternative ingredients.</summary>
public sealed class CctChoice
{
    public List<CctIngredient> Options { get; } = new();
}

/// <summary>
/// Target is read according to TargetKind: an item or recipe key, or '|'-separated category names.
/// </summary>
public sealed class CctIngredient
{
    public CctTargetKind TargetKind { get; set; }
    public string Target { get; set; } = "";
    public int Need { get; set; } = 1;
    public int Extra { get; set; }
    public bool NoOverfillPenalty { get; set; }
    public float? Influence { get; set; }
    public int Grade { get; set; }
    public int? NameRule { get; set; }
}

public sealed class CctDiagnostic
{
    /// <summary>
    /// RecipeId is the raw Id and may be empty; the message already carries the position prefix.
    /// </summary>
    public CctDiagnostic(CctSeverity severity, string recipeId, string message) { Severity = severity; RecipeId = recipeId; Message = message; }
    public CctSeverity Severity { get; }
    public string RecipeId { get; }
    public string Message { get; }
    /// <summary>
    /// Yields e.g. "error: soup: Id is used by another recipe in this file.".
    /// </summary>
    public override string ToString() => (Severity == CctSeverity.Error ? "error: " : "warning: ") + Message;
}

/// <summary>The known recipe and item category names.</summary>
public static class CctCategories
{
    /// <summary>
    /// Matched case-sensitively by ordinal comparison, so "meat" is unknown.
    /// </summary>
    public static readonly string[] RecipeCategories = { "WHEAT", "VEGI", "MEAT", "FISH", "FRUIT", "MUSH", "EGG", "WATER", "FROMNOEL", "FLOWER", "SEASONING", "HERB", "OTHER", "CRAFTMATERIAL", "JEWEL", "ENEMY", "CUSHION", "BEAN", "MILK" };
    public static readonly string[] ItemCategories = { "INDIVIDUAL_GRADE", "CURE_HP", "CURE_MP", "CURE_EP", "MTR", "FOR_FISHING", "WATER", "CURE_MP_CRACK", "SER_APPLY", "SER_CURE", "FRUIT", "FOOD", "DUST", "ANC", "TOOL", "SPECIAL", "SPECIAL_USE", "ENHANCER", "BOMB", "BOTTLE" };

    /// <summary>Split a category spec, which may name several categories with '|'.</summary>
    public static string[] Split(string value) => (value ?? "").Split('|').Select(part => part.Trim()).Where(part => part.Length > 0).ToArray();

    public static IEnumerable<string> Unknown(string value, string[] known)
    {
        string[] parts = Split(value);
        // A blank spec yields one "" so it is reported instead of passing; "MEAT| FISH |FOO"
        // splits into three names and yields only "FOO".
        if (parts.Length == 0) return new[] { "" };
        return parts.Where(part => Array.IndexOf(known, part) < 0);
    }
}

/// <summary>
/// Derives from FormatException, so callers catching FormatException also catch parse failures.
/// </summary>
public sealed class CctFormatException : FormatException
{
    public CctFormatException(string message) : base(message) { }
    public CctFormatException(string message, Exception innerException) : base(message, innerException) { }
}
