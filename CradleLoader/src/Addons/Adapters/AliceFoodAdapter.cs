/*
 * Gives each add-on food a synthetic recipe and dish, adds them to the game's item tables, and
 * keeps two lookups: item key to entry, and reserved recipe id to entry. Register builds the dish
 * and allocates a hash-based id. The recipe_id getter patch reports that id in place of the game's
 * own, so it is what a saved stomach stores. On load, the DishInStomach constructor patch maps the
 * id back to the dish, which only works for foods already registered. The addEffect patches
 * measure how much of an owned dish the player's stomach could take, then run the add-on's OnEat
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CradleLoader.Addons.Definitions;
using CradleLoader.Addons.Runtime;
using HarmonyLib;
using m2d;
using nel;
using static nel.RCP;
using PixelLiner.PixelLinerLib;
using UnityEngine;

namespace CradleLoader.Addons.Adapters;

/// <summary>
/// Synthesizes an anonymous ALICE recipe for every Addons food item at startup, so `NelItem.RecipeInfo`
/// (and with it the stomach mixer, battle item panel and grade labels) works unchanged. IDs come from a
/// reserved range that vanilla recipe indices never reach.
/// </summary>
internal static class AliceFoodAdapter
{
    private const string SynthPrefix = "cl_food_";
    /// <summary>
    /// Every reserved id is ReservedBase OR'd with a 30-bit hash, so ids lie from 2^30 up to 2^31 -
    /// 1; Mask30 keeps the low 30 bits (0x3FFFFFFF).
    /// </summary>
    private const uint ReservedBase = 1u << 30;
    private const uint Mask30 = ReservedBase - 1;

    private sealed class Entry
    {
        internal Entry(string key, ItemDefinition definition, RecipeDish dish, uint reservedId, string synthKey)
        {
            Key = key;
            Definition = definition;
            Dish = dish;
            ReservedId = reservedId;
            SynthKey = synthKey;
        }

        internal string Key { get; }
        internal ItemDefinition Definition { get; }
        internal RecipeDish Dish { get; }
        internal uint ReservedId { get; }
        internal string SynthKey { get; }
    }

    private sealed class FoodEaten : IFoodEaten
    {
        internal FoodEaten(string itemId, float amount, bool drink)
        {
            ItemId = itemId;
            Amount = amount;
            Drink = drink;
        }

        public string ItemId { get; }
        public float Amount { get; }
        public bool Drink { get; }
    }

    /// <summary>
    /// Counts tracked eats of owned dishes, and rises even when the food has no behavior.
    /// </summary>
    internal static int Eaten { get; private set; }

    /// <summary>
    /// Keyed by item key with ordinal comparison; byId maps each reserved id back to the same entry
    /// so saved ids can be resolved.
    /// </summary>
    private static readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);
    private static readonly Dictionary<uint, Entry> byId = new();
    /// <summary>
    /// Set after the first collision is reported, so later collisions are moved without another
    /// report.
    /// </summary>
    private static bool collisionReported;

    /// <summary>
    /// Key of the hidden ETC item that Register creates beside each food, e.g. item key "apple"
    /// gives "Recipe_cl_food_apple".
    /// </summary>
    internal static string HiddenKeyOf(string itemKey)
    {
        return "Recipe_" + SynthPrefix + itemKey;
    }

    internal static void Register(NelItem item, ItemDefinition definition)
    {
        var food = definition.Food ?? throw new ArgumentException("Addons item " + definition.Id + " has no food info.", nameof(definition));
        var synthKey = SynthPrefix + item.key;
        // Re-registering a key keeps its earlier reserved id, so ids already written into saves
        // still resolve.
        var reservedId = entries.TryGetValue(item.key, out var reusing) ? reusing.ReservedId : AllocateId(item.key);

        var recipe = new Recipe(synthKey, RP_CATEG.UNDEFINED)
        {
            is_water = food.Drink,
            edible_in_battle = food.Drink || food.EdibleInBattle,
            do_not_rotting = !food.Rots,
            cost_reduce_ratio = food.DigestRate,
            Completion = item,
        };
        var dish = new RecipeDish(null, 0).Create(recipe);
        dish.addCostInCreating("<CL>", food.Fullness);
        dish.finalizeDish();
        foreach (var pair in food.Effects)
        {
            // Effect names must match RPI_EFFECT members exactly; Enum.Parse throws on any other
            // name, which aborts the call before the entry is stored.
            var effect = (RPI_EFFECT)Enum.Parse(typeof(RPI_EFFECT), pair.Key);
            // Values are percentages scaled into -1..1, e.g. 150 becomes 1 and -30 becomes -0.3.
            dish.OEffect[effect] = new Vector2(Mathf.Clamp(pair.Value / 100f, -1f, 1f), 1f);
        }
        dish.ItemData = item;
        dish.calced_grade = 0;
        dish.price = item.price;

        item.category = food.Drink ? NelItem.CATEG.FOOD_WATER : NelItem.CATEG.FOOD_EATTABLE;
        item.RecipeInfo = new RecipeItemInfo(item, dish);
        item.max_grade_enpower = 1f;
        item.max_price_enpower = 1f;

        var hiddenKey = HiddenKeyOf(item.key);
        // Hidden companion item of category ETC, created under the key from HiddenKeyOf.
        NelItem.CreateItemEntry(hiddenKey, new NelItem(hiddenKey, 0, 0, 1) { category = NelItem.CATEG.ETC }, 65535, true);

        // The entry is stored only after every step above succeeded, so a throw leaves both
        // lookups unchanged.
        var entry = new Entry(item.key, definition, dish, reservedId, synthKey);
        entries[item.key] = entry;
        byId[reservedId] = entry;
    }

    internal static void Unregister(string key)
    {
        if (key == null || !entries.TryGetValue(key, out var entry)) return;
        entries.Remove(key);
        // byId is cleared only if it still points at this exact entry instance.
        if (byId.TryGetValue(entry.ReservedId, out var current) && ReferenceEquals(current, entry)) byId.Remove(entry.ReservedId);
        // The synthetic Recipe/RecipeDish/calc stay in the DB/NDAT_SRC (game-global caches); deliberately not removed.
    }

    internal static bool TryGet(string key, out RecipeDish dish)
    {
        dish = null;
        if (key != null && entries.TryGetValue(key, out var e)) dish = e.Dish;
        return dish != null;
    }

    private static bool TryGetOwner(RecipeDish dh, out Entry entry)
    {
        entry = null;
        // A dish counts as owned only when it is the very instance stored for its item's key, so
        // dishes left over from an earlier registration of the same key are not matched.
        return dh != null && dh.ItemData != null && entries.TryGetValue(dh.ItemData.key, out entry) && ReferenceEquals(entry.Dish, dh);
    }

    private static bool TryGetById(uint id, out Entry entry)
    {
        return byId.TryGetValue(id, out entry);
    }

    private static bool IsPlayerStomach(Stomach stomach)
    {
        // Only the player's stomach (StmNoel) is tracked; the result is false when the game
        // instance is not a NelM2DBase.
        return stomach != null && ReferenceEquals(stomach, (M2DBase.Instance as NelM2DBase)?.IMNG?.StmNoel);
    }

    private static uint AllocateId(string key)
    {
        // Ids are stomach-serialized, so they must be identical on every machine. FNV-1a with a fixed seed does that,
        // and string.GetHashCode is not guaranteed stable across .NET versions.
        var id = Hash30(key);
        var collided = false;
        // Linear probing: on a clash with a different key, the low 30 bits step by one and wrap,
        // e.g. 0x3FFFFFFF moves to 0; a key that meets its own id stops at once.
        while (IsTakenByOther(ReservedBase | id, key))
        {
            collided = true;
            id = (id + 1) & Mask30;
        }
        if (collided && !collisionReported)
        {
            collisionReported = true;
            AddonDiagnostics.Report(new InvalidOperationException("Reserved recipe id of Addons food '" + key + "' collides with another food; moved to id " + (ReservedBase | id) + "."), "allocating reserved ids of Addons food");
        }
        return ReservedBase | id;
    }

    private static bool IsTakenByOther(uint id, string key)
    {
        return byId.TryGetValue(id, out var entry) && entry.Key != key;
    }

    private static uint Hash30(string key)
    {
        // FNV-1a over the string's UTF-16 chars, keeping only the low 30 bits.
        uint hash = 2166136261;
        foreach (var c in key)
        {
            hash ^= c;
            hash *= 16777619;
        }
        return hash & Mask30;
    }

    [HarmonyPatch(typeof(RecipeDish), nameof(RecipeDish.recipe_id), MethodType.Getter)]
    private static class Patch_RecipeDish_RecipeId_Addons
    {
        [HarmonyPostfix]
        private static void Postfix(RecipeDish __instance, ref uint __result)
        {
            // Only owned dishes report the reserved id; every other dish keeps the game's value.
            if (TryGetOwner(__instance, out var entry)) __result = entry.ReservedId;
        }
    }

    [HarmonyPatch(typeof(Stomach.DishInStomach), MethodType.Constructor, new[] { typeof(ByteReader) })]
    private static class Patch_DishInStomach_Ctor_Addons
    {
        private static readonly FieldInfo DhField = AccessTools.Field(typeof(Stomach.DishInStomach), "Dh");

        [HarmonyPrefix]
        private static void Prefix(ByteReader Ba, out ulong __state)
        {
            // Remembers where the dish record starts before the original constructor reads it.
            __state = Ba.position;
        }

        [HarmonyPostfix]
        private static void Postfix(Stomach.DishInStomach __instance, ByteReader Ba, ulong __state)
        {
            // A dish the game resolved on its own is left alone; only unresolved ones are looked
            // up here.
            if (__instance.Dh != null) return;
            var endPosition = Ba.position;
            Ba.position = __state;
            // Re-reads the first uint of the record, which is the id that the recipe_id getter
            // reported when saving, then restores the position so later reads are unaffected.
            var reservedId = Ba.readUInt();
            Ba.position = endPosition;
            if (TryGetById(reservedId, out var entry))
            {
                // Dh has no public setter, so it is set by reflection, and referred is raised for
                // the new reference from this stomach entry.
                DhField.SetValue(__instance, entry.Dish);
                entry.Dish.referred++;
            }
        }
    }

    [HarmonyPatch(typeof(Stomach), nameof(Stomach.addEffect), new[] { typeof(RecipeDish), typeof(bool), typeof(bool), typeof(bool) })]
    private static class Patch_Stomach_AddEffect_Addons
    {
        [HarmonyPrefix]
        private static void Prefix(Stomach __instance, RecipeDish Dh, bool fine_pr_state, out float __state)
        {
            // -1 marks an untracked call: fine_pr_state is false, the stomach is not the player's,
            // or the dish is not owned here.
            __state = -1f;
            if (fine_pr_state && IsPlayerStomach(__instance) && TryGetOwner(Dh, out _))
            {
                // Taken from the dish's cost before addEffect runs.
                __state = __instance.getEatableLevel(Dh.cost);
            }
        }

        [HarmonyPostfix]
        private static void Postfix(RecipeDish Dh, float __state)
        {
            if (__state < 0f || !TryGetOwner(Dh, out var entry)) return;
            // The level is clamped to 0..1 and passed on as the eaten amount.
            NotifyEaten(entry, Mathf.Clamp01(__state));
        }
    }

    private static void NotifyEaten(Entry entry, float amount)
    {
        Eaten++;
        var definition = entry.Definition;
        // Without a behavior type, only the counter changes.
        if (definition.BehaviorType == null) return;
        // A failing behavior must not disturb the gameplay-side addEffect call.
        try { (AddonRuntime.Catalog?.CreateBehavior(definition) as IFoodBehavior)?.OnEat(new FoodEaten(definition.Id, amount, definition.Food.Drink)); }
        catch (Exception e) { AddonDiagnostics.Report(e, "running OnEat of Addons food " + definition.Id); }
    }
}
