/*
 * The sample mod's recipe tables in the game's recipe table once the game has built it
 * (RCP.initScript at load): ingredients resolved to game items, add-on items, categories and
 * other recipes, a book item per recipe, bad tables and recipes reported while the rest install,
 * "Start" recipes granted when a world starts, and CLAPI.Crafting answering for them.
 */
using System.Linq;
using CradleLoader.Crafting;
using CradleLoader.Errors;
using nel;
using Xunit;

namespace CradleLoader.Tests.Addons
{
    [Collection("live game")]
    public class CraftingTests
    {
        private readonly LiveGame game;

        public CraftingTests(LiveGame game) => this.game = game;

        [Fact]
        public void RecipeTablesInstallWithResolvedIngredientsAndBooks()
        {
            // A world stands on the game's loaded data, recipe table included.
            game.EnterWorld();
            var stew = RCP.Get("sample__stew");
            var broth = RCP.Get("sample__broth");
            Assert.Equal(RP_CATEG.COOK, stew.categ);
            var ingredients = stew.AIng;
            Assert.Equal(new[] { "fruit_apple", "cl_item_sample.berry", null, null, null }, ingredients.Select(i => i.Target?.key));
            Assert.Equal((2, 3), (ingredients[1].need, ingredients[1].max));
            Assert.Same(broth, ingredients[2].TargetRecipe);
            Assert.Equal(RPI_CATEG.MEAT | RPI_CATEG.FISH, ingredients[3].target_category);
            Assert.Equal(NelItem.CATEG.TOOL, ingredients[4].target_ni_category);
            Assert.Equal(new[] { 3 }, stew.Aor_splitter);
            var elixir = RCP.Get("sample__elixir");
            Assert.Equal((RP_CATEG.ALCHE, "cl_item_sample.berry", 2), (elixir.categ, elixir.Completion.key, elixir.create_count));
            Assert.Equal(60, NelItem.GetById("Recipe_sample__stew").price);
            Assert.Equal(140, NelItem.GetById("Recipe_sample__broth").price);

            // The unresolvable recipe, the one resting on it, the one the scan rejected and the
            // table that doesn't parse are reported and kept out; the rest installed.
            Assert.Null(RCP.Get("sample__ghost"));
            Assert.Null(RCP.Get("sample__pie"));
            var states = CraftRegistry.Entries.ToDictionary(e => e.RecipeId, e => e.State);
            Assert.Equal(CraftState.Failed, states["ghost"]);
            Assert.Equal(CraftState.Failed, states["pie"]);
            Assert.Equal(CraftState.Failed, states["bad id"]);
            Assert.Equal(CraftState.Installed, states["elixir"]);
            Assert.Contains(CraftRegistry.TableErrors, e => e.Contains("SampleMod.BrokenRecipes"));
            Assert.Contains(ErrorLog.Entries, e => e.Message.Contains("item 'no_such_item' does not exist"));

            Assert.Equal("sample__stew", CLAPI.Crafting.KeyOf("sample", "stew"));
            Assert.True(CLAPI.Crafting.IsInstalled("sample__broth"));
            Assert.False(CLAPI.Crafting.IsInstalled("sample__ghost"));
        }

        [Fact]
        public void StartRecipesAreGrantedInANewWorldAndOthersUnlockOnce()
        {
            game.EnterWorld();
            Assert.True(CLAPI.Crafting.IsUnlocked("sample__stew"));
            Assert.False(CLAPI.Crafting.IsUnlocked("sample__broth"));
            Assert.True(CLAPI.Crafting.Unlock("sample__broth"));
            Assert.False(CLAPI.Crafting.Unlock("sample__broth"));
            Assert.True(CLAPI.Crafting.IsUnlocked("sample__broth"));
            Assert.False(CLAPI.Crafting.Unlock("sample__ghost"));
        }
    }
}
