/*
 * Keeps each add-on chest's prize table by item key, resolved when the chest is installed: a prize
 * names an add-on id or a game item key, as the recipe tables resolve them, and one naming neither
 * is reported against the chest's mod and left out. The chest's colour becomes the game item's.
 * When the game's use of a chest goes through (a non-zero result), the Use patch draws one prize
 * by weight with the game's random numbers, gives it to the player and runs the chest's OnUse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CradleLoader.Addons.Authoring;
using CradleLoader.Addons.Definitions;
using CradleLoader.Errors;
using CradleLoader.Loader.Packages;
using HarmonyLib;
using nel;
using XX;

namespace CradleLoader.Addons.Adapters;

internal static class AliceChestAdapter
{
    /// <summary>
    /// Item key to the chest's definition and its prizes, each prize's Item already a game item
    /// key.
    /// </summary>
    private static readonly Dictionary<string, (ItemDefinition Definition, List<AddonChestPrize> Prizes)> chests = new(StringComparer.Ordinal);

    internal static void Register(NelItem item, ItemDefinition definition)
    {
        var prizes = new List<AddonChestPrize>();
        foreach (var prize in definition.Chest.Prizes)
        {
            // Add-on items get their game keys in the same install pass, so an add-on id counts
            // before its game item exists.
            var key = NelItem.GetById(prize.Item, true) != null ? prize.Item : AliceItemCatalogAdapter.NativeKeyOfAddonId(AddonRuntime.Catalog, prize.Item);
            if (key != null) prizes.Add(new AddonChestPrize(key, prize.Count, prize.Grade, prize.Weight));
            else
            {
                var owner = ModPackageRegistry.Of(definition.ProviderAssembly)?.Id ?? definition.Id;
                ErrorLog.ReportContent(owner, "[CradleLoader.Addons] Chest " + definition.Id + " of " + owner + " has a prize naming no item: '" + prize.Item + "'; it is left out.");
            }
        }
        item.SpecificColor = C32.d2c(definition.Chest.ColorArgb);
        chests[item.key] = (definition, prizes);
    }

    /// <summary>
    /// Each prize holds as many tickets as its weight, so "a:1:0:3|b" gives a three times in
    /// four; null for a chest without prizes.
    /// </summary>
    private static AddonChestPrize Draw(List<AddonChestPrize> prizes)
    {
        var total = prizes.Sum(p => p.Weight);
        if (total == 0) return null;
        var ticket = (int)(X.XORSP() % (uint)total);
        foreach (var prize in prizes)
        {
            if (ticket < prize.Weight) return prize;
            ticket -= prize.Weight;
        }
        return null;
    }

    [HarmonyPatch(typeof(NelItem), nameof(NelItem.Use))]
    private static class Patch_NelItem_Use_AddonChests
    {
        [HarmonyPostfix]
        private static void Postfix(NelItem __instance, PR Pr, int grade, int __result)
        {
            // A use the game turned down (a result of 0) gives nothing.
            if (__result == 0 || Pr == null || !chests.TryGetValue(__instance.key, out var chest)) return;
            var prize = Draw(chest.Prizes);
            if (prize != null) Pr.NM2D?.IMNG?.getItem(NelItem.GetById(prize.Item, true), prize.Count, prize.Grade);
            AliceItemUseAdapter.NotifyUsed(chest.Definition, grade);
        }
    }
}
