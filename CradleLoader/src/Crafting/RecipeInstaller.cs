/*
 * Installs mod-authored recipes into the game's recipe table in three passes. The first pass
 * checks each recipe key for clashes, builds a game Recipe and, for alchemy, resolves the result
 * item. The second pass resolves ingredients against the game and repeats until a pass removes
 * nothing. The third pass creates the purchasable recipe book item and registers the texts. Any
 * failure removes the recipe from the table again, marks its CraftEntry as Failed with a reason,
 * and reports it through CLAPI.Errors, so other recipes still install.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Core.Logging.Interpolation;
using CradleLoader.Crafting.Authoring;
using CradleLoader.Localization;
using nel;
using static nel.RCP;
using XX;
namespace CradleLoader.Crafting
{
    internal static class RecipeInstaller
    {
        /// <summary>
        /// Prefix for log lines, and the owner name passed when registering localized texts.
        /// </summary>
        private const string Tag = "[CradleLoader.Crafting]";

        /// <summary>
        /// These raw values are used only in CreateBook: the category is cast to NelItem.CATEG, and
        /// the colours are converted through C32.d2c.
        /// </summary>
        private const uint BookCategory = 2097153U;

        private const uint BookColor = 4294942310U;

        private const uint ActiholWaterColor = 4281388200U;

        private const uint WaterColor = 4293998648U;

        private const int WaterIcon = 54;

        /// <summary>
        /// Shop price of a recipe book when the author gives no BookPrice.
        /// </summary>
        private const int BookDefaultPrice = 140;

        internal static void Install()
        {
            // The registry must be scanned before Entries is read.
            CraftRegistry.EnsureScanned();
            List<Recipe> table = RCP.ARp;
            if (table == null)
            {
                Plugin.Logger.LogError($"{Tag} The game's recipe table is not ready; no custom recipes were installed.");
                return;
            }
            // Every entry that is not rejected starts this run as Pending with no reason, so
            // Failed or Installed results from an earlier call do not carry over. Rejected entries
            // keep their state and are skipped throughout.
            foreach (CraftEntry entry in CraftRegistry.Entries)
            {
                if (!entry.Rejected)
                {
                    entry.State = CraftState.Pending;
                    entry.Reason = null;
                }
            }
            List<Live> live = new List<Live>();
            foreach (CraftEntry entry in CraftRegistry.Entries.Where((CraftEntry e) => !e.Rejected))
            {
                // Recipes are added to the table as the loop goes, so if two mods use the same
                // key, the later entry fails here.
                string clash = KeyTaken(entry, table);
                if (clash != null)
                {
                    // The recipe is not in the table yet, so there is nothing to remove.
                    Fail(entry, clash, table, null);
                    continue;
                }
                Recipe recipe = new Recipe(entry.Key, CategOf(entry.Recipe.Kind));
                ApplyProperties(recipe, entry.Recipe);
                if (entry.Recipe.Kind == CctRecipeKind.Alchemy)
                {
                    NelItem item = FindItemByKeyOrAddonId(entry.Recipe.ResultItem);
                    if (item == null)
                    {
                        Fail(entry, "the result item '" + entry.Recipe.ResultItem + "' does not exist", table, null);
                        continue;
                    }
                    recipe.Completion = item;
                }
                // The recipe is added before its ingredients are known, so that ingredient
                // resolution in the next pass can find recipes that other mods declare by key.
                table.Add(recipe);
                live.Add(new Live
                {
                    Entry = entry,
                    Recipe = recipe
                });
            }
            GameResolver resolver = new GameResolver();
            bool removed;
            // Dropping one recipe can make another recipe fail if its ingredients refer to it, so
            // every remaining recipe is rebuilt until a whole pass drops nothing.
            do
            {
                removed = false;
                // Walking backwards lets RemoveAt(i) run without skipping the next element.
                for (int i = live.Count - 1; i >= 0; i--)
                {
                    Live placed = live[i];
                    CraftIngredients<NelItem, Recipe, RPI_CATEG, NelItem.CATEG> built = RecipeIngredientBuilder.Build<NelItem, Recipe, RPI_CATEG, NelItem.CATEG>(placed.Entry.Recipe, placed.Entry.ModId, resolver);
                    if (!built.Ok)
                    {
                        Fail(placed.Entry, string.Join("; ", built.Errors), table, placed.Recipe);
                        live.RemoveAt(i);
                        removed = true;
                        continue;
                    }
                    // Each pass replaces the ingredient list rather than appending to it, so a
                    // rebuild leaves no duplicates.
                    placed.Recipe.AIng = new List<RecipeIngredient>();
                    foreach (CraftIngredient<NelItem, Recipe, RPI_CATEG, NelItem.CATEG> ingredient in built.Ingredients)
                    {
                        placed.Recipe.AIng.Add(new RecipeIngredient(ingredient.Item, ingredient.Recipe, ingredient.Category, ingredient.ItemCategory, ingredient.Power, ingredient.Need, ingredient.Max, ingredient.Grade, ingredient.Index, ingredient.NameId, ingredient.AllocOverQuantity));
                    }
                    placed.Recipe.Aor_splitter = built.OrSplitters.ToArray();
                }
            }
            while (removed);
            foreach (Live placed in live)
            {
                // CreateBook returns null when the game refuses the item. The recipe is then
                // removed from the table, even though its ingredients were built.
                if (CreateBook(placed.Entry) == null)
                {
                    Fail(placed.Entry, "the game rejected the recipe book item 'Recipe_" + placed.Entry.Key + "'", table, placed.Recipe);
                    continue;
                }
                RegisterTexts(placed.Entry);
                placed.Entry.State = CraftState.Installed;
            }
            // This counts entries across the whole registry, but the reset above limits Installed
            // to entries from this run, apart from rejected ones.
            int installed = CraftRegistry.Entries.Count((CraftEntry e) => e.State == CraftState.Installed);
            Plugin.Logger.LogInfo($"{Tag} Installed {installed} custom recipe(s) into the game's recipe table.");
        }

        /// <summary>
        /// Looks up the key as a game item id first. If that fails, the key is treated as an addon
        /// id and mapped to its native key through the addon catalog. Returns null when neither
        /// lookup finds an item.
        /// </summary>
        private static NelItem FindItemByKeyOrAddonId(string key)
        {
            NelItem found = NelItem.GetById(key, true);
            if (found != null)
            {
                return found;
            }
            string nativeKey = CradleLoader.Addons.Adapters.AliceItemCatalogAdapter.NativeKeyOfAddonId(CradleLoader.Addons.CLAddonsAPI.Catalog, key);
            if (nativeKey == null)
            {
                return null;
            }
            return NelItem.GetById(nativeKey, true);
        }

        /// <summary>
        /// Returns a clash message, or null when the key is free. Both the recipe key and its book
        /// item key are checked; for example, key "Soup" needs both "Soup" in the table and an
        /// unused item "Recipe_Soup".
        /// </summary>
        private static string KeyTaken(CraftEntry entry, List<Recipe> table)
        {
            if (table.Any((Recipe r) => r.key == entry.Key))
            {
                return "the recipe key '" + entry.Key + "' is already used by the game or another mod";
            }
            if (NelItem.GetById("Recipe_" + entry.Key, true) != null)
            {
                return "the item key 'Recipe_" + entry.Key + "' is already used by the game or another mod";
            }
            return null;
        }

        /// <summary>
        /// Passing a recipe removes it from the table. Pass null when the recipe was never added.
        /// The reason becomes the message of the reported exception.
        /// </summary>
        private static void Fail(CraftEntry entry, string reason, List<Recipe> table, Recipe recipe)
        {
            if (recipe != null)
            {
                table.Remove(recipe);
            }
            entry.State = CraftState.Failed;
            entry.Reason = reason;
            string context = $"custom recipe '{entry.RecipeId}' of {entry.TableName} (mod '{entry.ModId}')";
            CLAPI.Errors.Report(new InvalidOperationException(reason), "installing " + context);
        }

        /// <summary>
        /// Throws for any kind that is not listed, which stops Install for every remaining entry.
        /// </summary>
        private static RP_CATEG CategOf(CctRecipeKind kind)
        {
            RP_CATEG result;
            switch (kind)
            {
                case CctRecipeKind.Cook:
                    result = RP_CATEG.COOK;
                    break;
                case CctRecipeKind.Alchemy:
                    result = RP_CATEG.ALCHE;
                    break;
                case CctRecipeKind.Aroma:
                    result = RP_CATEG.AROMA;
                    break;
                case CctRecipeKind.Actihol:
                    result = RP_CATEG.ALCHE_ACT;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("kind", kind, "unknown recipe kind");
            }
            return result;
        }

        /// <summary>
        /// Optional author values override the Recipe's defaults only when they are set. The flags
        /// DoNotRot and EdibleInBattle always overwrite them.
        /// </summary>
        private static void ApplyProperties(Recipe recipe, CctRecipe cct)
        {
            if (cct.CostReduceRatio.HasValue)
            {
                recipe.cost_reduce_ratio = cct.CostReduceRatio.Value;
            }
            if (cct.Cost.HasValue)
            {
                recipe.cost = cct.Cost.Value;
            }
            if (cct.AfterPrice.HasValue)
            {
                recipe.after_price = cct.AfterPrice.Value;
            }
            if (cct.Stockable.HasValue)
            {
                recipe.stockable = cct.Stockable.Value;
            }
            recipe.do_not_rotting = cct.DoNotRot;
            recipe.edible_in_battle = cct.EdibleInBattle;
            // Water recipes multiply whatever ratio is in place at this point, the author's or the
            // default. For example, 2.0 becomes 2.7. Water recipes are also always edible in
            // battle, whatever EdibleInBattle says.
            if (cct.IsWater)
            {
                recipe.is_water = true;
                recipe.cost_reduce_ratio *= 1.35f;
                recipe.edible_in_battle = true;
            }
            recipe.create_count = cct.ResultCount;
        }

        private static NelItem CreateBook(CraftEntry entry)
        {
            CctRecipe cct = entry.Recipe;
            RP_CATEG category = CategOf(cct.Kind);
            // The book's id is "Recipe_" plus the recipe key, the same id KeyTaken checked. Its
            // name, description and detail come from the game's recipe text functions.
            NelItem info = new NelItem("Recipe_" + entry.Key, 0, BookDefaultPrice, 1)
            {
                category = (NelItem.CATEG)BookCategory,
                FnGetName = NelItem.fnGetNameRecipe,
                FnGetDesc = NelItem.fnGetDescRecipe,
                FnGetDetail = NelItem.fnGetDetailRecipe,
                specific_icon_id = RCP.ctg2iconId(category),
                SpecificColor = C32.d2c(BookColor)
            };
            if (cct.BookPrice.HasValue)
            {
                info.price = cct.BookPrice.Value;
            }
            // Water recipes use a fixed icon instead of the category icon. The colour depends on
            // whether the category is ALCHE_ACT.
            if (cct.IsWater)
            {
                info.specific_icon_id = WaterIcon;
                info.SpecificColor = C32.d2c((category == RP_CATEG.ALCHE_ACT) ? ActiholWaterColor : WaterColor);
            }
            return NelItem.CreateItemEntry("Recipe_" + entry.Key, info, 65535, false);
        }

        /// <summary>
        /// Registers "Recipe_title_&lt;key&gt;" and "Recipe_desc_&lt;key&gt;" only when the texts
        /// are non-empty. Alchemy recipes never get a title entry.
        /// </summary>
        private static void RegisterTexts(CraftEntry entry)
        {
            CctRecipe cct = entry.Recipe;
            if (cct.Kind != CctRecipeKind.Alchemy && !string.IsNullOrEmpty(cct.Title))
            {
                RegisterText("Recipe_title_" + entry.Key, cct.Title);
            }
            if (!string.IsNullOrEmpty(cct.Description))
            {
                RegisterText("Recipe_desc_" + entry.Key, cct.Description);
            }
        }

        /// <summary>
        /// A key that is already registered keeps its existing text, so the first registration
        /// wins.
        /// </summary>
        private static void RegisterText(string key, string text)
        {
            if (!CLAPI.Localization.Contains(key))
            {
                CLAPI.Localization.Register(key, new LocalizedText(text), Tag);
            }
        }

        /// <summary>
        /// Pairs a registry entry with the Recipe placed in the table, so a later failure can
        /// remove exactly that object.
        /// </summary>
        private sealed class Live
        {
            internal CraftEntry Entry;

            internal Recipe Recipe;
        }

        /// <summary>
        /// Lets RecipeIngredientBuilder look up game items, recipes and category names without
        /// referring to game types itself.
        /// </summary>
        private sealed class GameResolver : ICraftIngredientResolver<NelItem, Recipe, RPI_CATEG, NelItem.CATEG>
        {
            public NelItem FindItem(string key)
            {
                return FindItemByKeyOrAddonId(key);
            }

            public Recipe FindRecipe(string key)
            {
                return RCP.Get(key);
            }

            public bool IsRecipeCategory(string name)
            {
                return FEnum<RPI_CATEG>.TryParse(name, out RPI_CATEG _, true, false);
            }

            public bool IsItemCategory(string name)
            {
                return FEnum<NelItem.CATEG>.TryParse(name, out NelItem.CATEG _, true, false);
            }

            /// <summary>
            /// Names are joined with "|" before parsing. For example, ["A", "B"] becomes "A|B".
            /// </summary>
            public RPI_CATEG MakeCategory(IReadOnlyList<string> names)
            {
                RPI_CATEG category = default;
                return RCP.calcCateg(string.Join("|", names), ref category);
            }

            public NelItem.CATEG MakeItemCategory(IReadOnlyList<string> names)
            {
                return NelItem.calcCateg(string.Join("|", names));
            }
        }
    }
}
