/*
 * Turns parsed <CItem>, <CSkill> and <CPlugin> documents into the immutable definition records. Text fields
 * that the documents keep as written (colours, grade numbers, stat values, effect and prize lists)
 * are parsed here into their values, and a bad one throws AddonFormatException. Only the detail
 * record of the item's own kind is built, and Use and Cooking only for plain items, as ToXml
 * writes them. Image paths (Icon, Look) become factories that load from the mod's Res folder when
 * first called, and give the CLRes_Placeholder texture when the file cannot be loaded.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CradleLoader.Addons.Authoring;
using CradleLoader.Addons.Definitions;
using CradleLoader.Res;
using CradleLoader.Res.Runtime;

namespace CradleLoader.Addons
{
    internal static class AddonDefinitionBuilder
    {
        /// <summary>Separators of the names in Use's Cure and Apply lists.</summary>
        private static readonly char[] ListSeparators = { '|', ',', ' ' };

        internal static ItemDefinition Item(ItemDefinitionDocument document, Type behaviorType, Assembly provider, ModResources resources, string owner)
        {
            AddonItemKind kind = document.ItemKind;
            ItemUseDocument use = document.Use;
            ItemCookingDocument cooking = document.Cooking;
            ItemStaffDocument staff = document.Staff;
            ItemGrenadeDocument grenade = document.Grenade;
            ItemChestDocument chest = document.Chest;
            ItemFoodDocument food = document.Food;
            var definition = new ItemDefinition(
                document.Id, document.NameKey, document.DescriptionKey, document.Icon, document.Color,
                document.Price, document.StackLimit, document.Category,
                kind == AddonItemKind.Item && !use.IsEmpty
                    ? new ItemUseEffect(use.Hp, use.MpCrack, use.Mp, use.Ep, Names(use.Cure), Names(use.Apply), use.ApplyLevel, use.GradeMultiplier)
                    : null,
                kind == AddonItemKind.Item && !cooking.IsEmpty
                    ? new ItemCookingInfo(cooking.Type, cooking.Fullness, Effects(cooking.Effects, "Cooking"))
                    : null,
                kind,
                kind == AddonItemKind.Staff
                    ? new ItemStaffInfo(Stats(staff), Color(staff.Color, "Staff"), staff.HeadX, staff.HeadY, staff.GlowPath,
                        ImageOf(resources, staff.Look, owner))
                    : null,
                kind == AddonItemKind.Grenade
                    ? new ItemGrenadeInfo(grenade.Type, Numbers(grenade.Damage, "Damage"), Numbers(grenade.MpDamage, "MpDamage"),
                        Numbers(grenade.Radius, "Radius"), string.IsNullOrWhiteSpace(grenade.Color) ? (uint?)null : Color(grenade.Color, "Grenade"))
                    : null,
                kind == AddonItemKind.Chest ? new ItemChestInfo(chest.Rare, Color(chest.Color, "Chest"), Prizes(chest.Prizes)) : null,
                kind == AddonItemKind.Food
                    ? new ItemFoodInfo(food.Fullness, Effects(food.Effects, "Food"), food.Drink, food.EdibleInBattle, food.Rots, food.DigestRate)
                    : null,
                behaviorType, provider);
            definition.IconImage = ImageOf(resources, document.Icon, owner);
            return definition;
        }

        internal static SkillDefinition Skill(SkillDefinitionDocument document, Type behaviorType, Assembly provider, ModResources resources, string owner)
        {
            var definition = new SkillDefinition(document.Id, document.ItemId, document.TitleKey, document.DescriptionKey,
                document.Icon, document.Unlock, document.Tab, document.TriggerKey, behaviorType, provider);
            definition.IconImage = ImageOf(resources, document.Icon, owner);
            return definition;
        }

        internal static PluginDefinition Plugin(PluginDefinitionDocument document, Type behaviorType, Assembly provider, ModResources resources, string owner)
        {
            var definition = new PluginDefinition(document.Id, document.ItemId, document.TitleKey, document.DescriptionKey,
                document.Icon, document.Cost, behaviorType, provider);
            definition.IconImage = ImageOf(resources, document.Icon, owner);
            return definition;
        }

        private static IReadOnlyList<string> Names(string text)
        {
            return text.Split(ListSeparators, StringSplitOptions.RemoveEmptyEntries);
        }

        private static IReadOnlyList<KeyValuePair<string, int>> Effects(string text, string element)
        {
            if (!AddonFoodEffects.TryParse(text, out List<KeyValuePair<string, int>> effects, out string error))
                throw new AddonFormatException("Attribute 'Effects' on <" + element + "> is invalid. " + error);
            return effects;
        }

        /// <summary>Blank stat values are left out, as the staff adapter treats a missing stat.</summary>
        private static IReadOnlyDictionary<string, float[]> Stats(ItemStaffDocument staff)
        {
            var stats = new Dictionary<string, float[]>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> pair in staff.Stats)
            {
                if (!AddonStaffStats.TryParseValue(pair.Value, out float[] values))
                    throw new AddonFormatException("Attribute '" + pair.Key + "' on <Staff> must be one or two numbers.");
                if (values.Length > 0) stats[pair.Key] = values;
            }
            return stats;
        }

        private static uint Color(string text, string element)
        {
            if (!AddonColor.TryParse(text, out uint argb))
                throw new AddonFormatException("Attribute 'Color' on <" + element + "> must be #RRGGBB or #AARRGGBB.");
            return argb;
        }

        private static float[] Numbers(string text, string name)
        {
            if (!AddonGradeValues.TryParse(text, out float[] values) || values.Length == 0)
                throw new AddonFormatException("Attribute '" + name + "' on <Grenade> must be one or two numbers.");
            return values;
        }

        private static IReadOnlyList<AddonChestPrize> Prizes(string text)
        {
            if (!AddonChestPrizes.TryParse(text, out List<AddonChestPrize> prizes, out string error))
                throw new AddonFormatException("Attribute 'Prizes' on <Chest> is invalid. " + error);
            return prizes;
        }

        /// <summary>
        /// Null for an empty path or a mod without a Res folder. The lease is kept for the life of
        /// the image, which the game's atlases and staff looks hold until the session ends.
        /// </summary>
        private static Func<XX.MImage> ImageOf(ModResources resources, string path, string owner)
        {
            if (resources == null || string.IsNullOrWhiteSpace(path)) return null;
            return () =>
            {
                try { return new XX.MImage(resources.Texture(path).Value); }
                catch (Exception e)
                {
                    Errors.ErrorLog.ReportContent(owner, "[CradleLoader.Addons] " + e.Message);
                    return new XX.MImage(ResRuntime.Placeholder);
                }
            };
        }
    }
}
