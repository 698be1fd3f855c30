/*
 * The sample mod's recipe tables: one good table whose recipes reach every kind of ingredient
 * (a game item, an add-on item, food categories, an item category, another recipe of the mod), a "Start"
 * recipe, an alchemy recipe whose result is an add-on item, a recipe the game can't resolve, one
 * that depends on it and one the scan rejects; and a second table that does not parse.
 */
using CradleLoader.Crafting;

namespace SampleMod
{
    [CLCraftTable]
    public static class SampleRecipes
    {
        public static string Xml => @"<CraftTable Format=""1"">
  <Recipe Id=""broth"" Kind=""Cook"" Title=""Sample broth"">
    <Ingredient Category=""VEGI"" Need=""2"" />
  </Recipe>
  <Recipe Id=""stew"" Kind=""Cook"" Unlock=""Start"" Title=""Sample stew"" BookPrice=""60"">
    <Ingredient Item=""fruit_apple"" />
    <Ingredient Item=""sample.berry"" Need=""2"" Extra=""1"" />
    <Ingredient Recipe=""broth"" />
    <Choice><Ingredient Category=""MEAT|FISH"" /><Ingredient ItemCategory=""TOOL"" /></Choice>
  </Recipe>
  <Recipe Id=""elixir"" Kind=""Alchemy"">
    <Result Item=""sample.berry"" Count=""2"" />
    <Ingredient Item=""sample.berry"" />
  </Recipe>
  <Recipe Id=""ghost"" Kind=""Cook"" Title=""Ghost soup"">
    <Ingredient Item=""no_such_item"" />
  </Recipe>
  <Recipe Id=""pie"" Kind=""Cook"" Title=""Ghost pie"">
    <Ingredient Recipe=""ghost"" />
  </Recipe>
  <Recipe Id=""bad id"" Kind=""Cook"" Title=""Bad"">
    <Ingredient Category=""MEAT"" />
  </Recipe>
</CraftTable>";
    }

    [CLCraftTable]
    public static class BrokenRecipes
    {
        public static string Xml => @"<CraftTable Format=""1""><Dish Id=""x"" /></CraftTable>";
    }
}
