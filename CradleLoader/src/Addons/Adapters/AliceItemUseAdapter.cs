/*
 * Keeps a table of add-on plain items by item key and joins them to the game item's use. When the
 * game's use of such an item goes through (a non-zero result), the Use patch applies the item's Use
 * effect to the player, HP and MP through the game's cure calls and EP lowered, each scaled by the
 * grade, the statuses named in Cure taken off and those in Apply put on, then runs the add-on's
 * OnUse handler. Chests run their OnUse through NotifyUsed too.
 */
using System;
using System.Collections.Generic;
using CradleLoader.Addons.Catalog;
using CradleLoader.Addons.Definitions;
using CradleLoader.Addons.Runtime;
using HarmonyLib;
using m2d;
using nel;

namespace CradleLoader.Addons.Adapters;

internal static class AliceItemUseAdapter
{
    private sealed class ItemUsed : IItemUsed
    {
        internal ItemUsed(string itemId, int grade)
        {
            ItemId = itemId;
            Grade = grade;
        }

        public string ItemId { get; }
        public int Grade { get; }
    }

    /// <summary>
    /// Item key to definition, compared ordinally; being listed here is what gives an item's use
    /// its effect and callback.
    /// </summary>
    private static readonly Dictionary<string, ItemDefinition> items = new(StringComparer.Ordinal);

    internal static void Register(NelItem item, ItemDefinition definition)
    {
        items[item.key] = definition;
    }

    /// <summary>
    /// Amounts grow in a line from their value at grade 0 to GradeMultiplier times it at grade 4,
    /// e.g. HP=40 with the default multiplier 3 heals 40 at grade 0 and 80 at grade 2.
    /// </summary>
    private static void Apply(PR player, ItemUseEffect use, int grade)
    {
        var scale = 1f + (use.GradeMultiplier - 1f) * grade / 4f;
        if (use.Hp is { } hp) player.cureHp((int)(hp * scale));
        if (use.Mp is { } mp) player.cureMp((int)(mp * scale));
        if (use.Ep is { } ep) player.ep = Math.Max(0f, player.ep - ep * scale);
        // Status names are the game's SER names in any case; a name it doesn't know is passed over.
        foreach (var name in use.Cure) if (Enum.TryParse(name, true, out SER ser)) player.Ser.removeBit(ser);
        foreach (var name in use.Apply) if (Enum.TryParse(name, true, out SER ser)) player.Ser.Add(ser);
    }

    /// <summary>A failing behavior is reported and the use stands.</summary>
    internal static void NotifyUsed(ItemDefinition definition, int grade)
    {
        if (definition.BehaviorType == null) return;
        try { (AddonRuntime.Catalog?.CreateBehavior(definition) as AddonBehavior)?.Run(new ItemUsed(definition.Id, grade)); }
        catch (Exception e) { AddonDiagnostics.Report(e, "running OnUse of Addons item " + definition.Id); }
    }

    [HarmonyPatch(typeof(NelItem), nameof(NelItem.Use))]
    private static class Patch_NelItem_Use_AddonItems
    {
        [HarmonyPostfix]
        private static void Postfix(NelItem __instance, PR Pr, int grade, int __result)
        {
            // A use the game turned down (a result of 0) does nothing here either.
            if (__result == 0 || Pr == null || !items.TryGetValue(__instance.key, out var definition)) return;
            if (definition.UseEffect != null) Apply(Pr, definition.UseEffect, grade);
            NotifyUsed(definition, grade);
        }
    }
}
