/*
 * Builds custom staff records keyed by item key and publishes them into CaneManager.OCane, so the
 * game finds them the same way it finds its own canes. Register fills a record's stats, sphere
 * colour, glow style (through AliceStaffGlow), look source (through AliceStaffLook) and target
 * offset, then builds the look from the default staff if that staff is ready. The Harmony patches
 * keep these records working through the game's own life cycle. They skip picture loading and
 * release for custom records, rebuild looks when the default staff gets its image, republish after
 * a table reload, and hide custom records while the table is copied to storage or written out.
 * IsCustom is the test every patch relies on.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using nel;
using XX;
using PixelLiner;
using UnityEngine;
using CradleLoader.Addons.Authoring;
using CradleLoader.Addons.Definitions;

namespace CradleLoader.Addons.Adapters
{
    /// <summary>
    /// Makes a custom Alice staff out of addon data and keeps its record in
    /// the game's cane table.
    ///
    /// CaneManager.DefaultCane keeps serving as the stock staff.
    /// </summary>
    internal static class AliceStaffAdapter
    {
        /// <summary>
        /// item key -> the record published into the game's cane table.
        /// </summary>
        static readonly Dictionary<string, CaneManager.CaneItem> custom =
            new Dictionary<string, CaneManager.CaneItem>(StringComparer.Ordinal);

        /// <summary>Makes <paramref name="item"/> a staff from <paramref name="definition"/>'s data.</summary>
        internal static void Register(NelItem item, ItemDefinition definition)
        {
            // The table is loaded once on demand. If it is still absent after that, registering
            // stops before any state is changed.
            if (CaneManager.OCane == null) CaneManager.reloadScript(false);
            if (CaneManager.OCane == null)
                throw new InvalidOperationException("Magic cane table is not loaded.");
            // An existing record is reused, not replaced. The glow and look dictionaries and
            // IsCustom all match by object reference, so a fresh object would leave the old style
            // and look entries orphaned and could fail IsCustom for references the game still
            // holds.
            if (!custom.TryGetValue(item.key, out CaneManager.CaneItem cane))
            {
                cane = new CaneManager.CaneItem(item.key);
                custom[item.key] = cane;
            }
            cane.item_key = item.key;
            ApplyStats(cane, definition.Staff.Stats);
            uint argb = definition.Staff.ColorArgb;
            // A colour whose RGB equals the game's own glow colour (the RGB part of GameGlowArgb
            // in AliceStaffGlow) reuses the default cane's sphere colour, or the fixed fallback
            // when there is no default cane. Any other colour drops its alpha byte and is made
            // opaque: 0x80FF0000 gives (255, 0, 0, 255).
            cane.ColSphere = (argb & 0xFFFFFF) == 0xBAF4FF
                ? CaneManager.DefaultCane?.ColSphere ?? new Color32(247, 175, 200, 255)
                : new Color32((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb, 0xFF);
            AliceStaffGlow.Set(cane, definition.Staff);
            AliceStaffLook.Set(cane, definition.Staff.LookImage);
            // The default staff's target is shifted by the addon's head offset. With no default
            // cane and HeadX = 6, the target becomes -48 - 6 = -54.
            cane.cane_target_x = (CaneManager.DefaultCane?.cane_target_x ?? -48f) - definition.Staff.HeadX;
            cane.pxl_loaded = true;
            // This step does nothing while the default staff is unprepared. The attachCaneImage
            // postfix builds the look later, once the default staff has its image.
            ApplyLook(cane);
            // The record is published only after every field is set. If ApplyStats throws,
            // Register stops before this step and the game's table does not get the record.
            CaneManager.OCane[item.key] = cane;
        }

        /// <summary>
        /// Removes a registered staff, its glow and look, and its record in the
        /// game's cane table.
        /// </summary>
        internal static void Unregister(string key)
        {
            // A null or unknown key does nothing. Glow, look and table entries are dropped only
            // for a staff registered here.
            if (key != null && custom.TryGetValue(key, out CaneManager.CaneItem cane))
            {
                custom.Remove(key);
                AliceStaffGlow.Remove(cane);
                AliceStaffLook.Remove(cane);
                if (CaneManager.OCane != null) CaneManager.OCane.Remove(key);
            }
        }

        /// <summary>
        /// A cane counts as custom only if the record registered under its key is this very object.
        /// A different record sharing the key, such as one the game loaded itself, is not custom.
        /// </summary>
        internal static bool IsCustom(CaneManager.CaneItem cane)
        {
            return cane != null && custom.TryGetValue(cane.key, out CaneManager.CaneItem own) && own == cane;
        }

        internal static bool TryGet(string itemKey, out CaneManager.CaneItem cane)
        {
            cane = null;
            // A null key returns false and leaves cane null.
            return itemKey != null && custom.TryGetValue(itemKey, out cane);
        }

        /// <summary>
        /// Copies every stat onto the field it maps to; a stat the addon does
        /// not give clears that field. Each array is cloned, so no two staffs
        /// share one.
        /// </summary>
        private static void ApplyStats(CaneManager.CaneItem cane, IReadOnlyDictionary<string, float[]> stats)
        {
            foreach (AddonStaffStat stat in AddonStaffStats.All)
            {
                // A missing stat leaves values null, so the matching field is cleared below.
                stats.TryGetValue(stat.Name, out float[] values);
                float[] v = values == null ? null : (float[])values.Clone();
                switch (stat.GameField)
                {
                    case "near_power": cane.near_power = v; break;
                    case "far_power": cane.far_power = v; break;
                    case "near_reach": cane.near_reach = v; break;
                    case "near_punch_speed": cane.near_punch_speed = v; break;
                    case "castspeed": cane.castspeed = v; break;
                    case "lockon_power": cane.lockon_power = v; break;
                    case "stability": cane.stability = v; break;
                    case "mp_use_ratio": cane.mp_use_ratio = v; break;
                    case "neutral": cane.neutral = v; break;
                    case "near_shotgun_power": cane.near_shotgun_power = v; break;
                    case "mana_splash_ratio": cane.mana_splash_ratio = v; break;
                    case "drain_after_lock": cane.drain_after_lock = v; break;
                    case "castspeed_overhold": cane.castspeed_overhold = v; break;
                    case "magic_prepare_speed": cane.magic_prepare_speed = v; break;
                    // A GameField outside this list throws. Fields assigned earlier in the loop
                    // stay set, and Register stops before publishing.
                    default:
                        throw new InvalidOperationException(
                            "Unknown staff field '" + stat.GameField + "'.");
                }
            }
        }

        /// <summary>
        /// The look, built from the prepared default staff, with the custom
        /// layers put on top when the staff has any.
        /// </summary>
        private static void ApplyLook(CaneManager.CaneItem cane)
        {
            CaneManager.CaneItem stock = CaneManager.DefaultCane;
            // If the default staff is not yet prepared, there is nothing to copy from, and the
            // cane keeps whatever look it had.
            if (stock == null || !stock.prepared) return;
            // The default's look is copied first. Custom layers then replace AAImg only when
            // AliceStaffLook can build them; if it returns null, the staff keeps the default
            // pictures.
            cane.copyFromDefaultAlreadyDefined(stock);
            PixelLiner.PxlLayer[][] look = AliceStaffLook.Layers(cane);
            if (look != null) cane.AAImg = look;
        }

        /// <summary>
        /// Puts the custom records back into the game's cane table.
        /// </summary>
        private static void PublishAll()
        {
            // Before the table exists there is nothing to publish into. Register loads the table
            // itself when it needs it.
            if (CaneManager.OCane == null) return;
            foreach (KeyValuePair<string, CaneManager.CaneItem> pair in custom)
                CaneManager.OCane[pair.Key] = pair.Value;
        }

        /// <summary>
        /// For a custom record, the game's own picture loading is skipped. Its look is rebuilt from
        /// the default staff instead, and false is handed back as the method's result.
        /// </summary>
        [HarmonyPatch(typeof(CaneManager.CaneItem), "preparePxl")]
        private static class Patch_CaneItem_PreparePxl_Addons
        {
            [HarmonyPrefix]
            private static bool Prefix(CaneManager.CaneItem __instance, ref bool __result)
            {
                if (!IsCustom(__instance)) return true;
                ApplyLook(__instance);
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Custom staffs keep their picture.
        /// </summary>
        [HarmonyPatch(typeof(CaneManager.CaneItem), "releasePxl")]
        private static class Patch_CaneItem_ReleasePxl_Addons
        {
            [HarmonyPrefix]
            private static bool Prefix(CaneManager.CaneItem __instance)
            {
                // Returning false skips the release, so the layers cut from the custom sheet are
                // not thrown away.
                return !IsCustom(__instance);
            }
        }

        /// <summary>
        /// Once the default staff has its image, every custom staff's look is
        /// rebuilt from it.
        /// </summary>
        [HarmonyPatch(typeof(CaneManager.CaneItem), "attachCaneImage")]
        private static class Patch_CaneItem_AttachCaneImage_Addons
        {
            [HarmonyPostfix]
            private static void Postfix(CaneManager.CaneItem __instance)
            {
                // Only the default staff's image matters, because every custom look is built from
                // its layers.
                if (!__instance.is_default) return;
                foreach (CaneManager.CaneItem c in custom.Values) ApplyLook(c);
            }
        }

        /// <summary>
        /// A custom staff takes the prepared default staff's grab shift level.
        /// </summary>
        [HarmonyPatch(typeof(CaneManager.CaneItem), "grab_shift_level")]
        private static class Patch_CaneItem_GrabShiftLevel_Addons
        {
            [HarmonyPrefix]
            private static bool Prefix(CaneManager.CaneItem __instance, CaneManager.ANGLE t, ref float __result)
            {
                CaneManager.CaneItem stock = CaneManager.DefaultCane;
                // The game's own calculation still runs for stock canes, or when the default staff
                // is not yet prepared and there is no level to borrow.
                if (!IsCustom(__instance) || stock == null || !stock.prepared) return true;
                __result = stock.grab_shift_level(t);
                return false;
            }
        }

        /// <summary>
        /// Republishes the custom records after the game reloads its cane table.
        /// </summary>
        [HarmonyPatch(typeof(CaneManager), "reloadScript")]
        private static class Patch_CaneManager_ReloadScript_Addons
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                // The reload can replace the table's contents, so the custom records are written
                // back each time it finishes.
                PublishAll();
            }
        }

        /// <summary>
        /// Custom staffs are never copied into the game's storage.
        /// </summary>
        [HarmonyPatch(typeof(CaneManager), "copyToStorage")]
        private static class Patch_CaneManager_CopyToStorage_Addons
        {
            [HarmonyPrefix]
            private static void Prefix(ref Func<CaneManager.CaneItem, bool> FD_available)
            {
                // The caller's filter is kept and wrapped: custom records are always refused, and
                // other records go to the previous filter. When there was no previous filter,
                // every other record passes.
                Func<CaneManager.CaneItem, bool> previous = FD_available;
                FD_available = cane => !IsCustom(cane) && (previous == null || previous(cane));
            }
        }

        [HarmonyPatch(typeof(CaneManager), "writeBinaryTo")]
        private static class Patch_CaneManager_WriteBinaryTo_Addons
        {
            /// <summary>
            /// The custom records are taken out of the table while it is
            /// written and put back afterwards.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(out List<KeyValuePair<string, CaneManager.CaneItem>> __state)
            {
                __state = null;
                if (CaneManager.OCane == null) return;
                foreach (KeyValuePair<string, CaneManager.CaneItem> pair in custom)
                {
                    // A record is taken out only if the table still holds this very object under
                    // its key. A different record stored under the same key is written as usual.
                    if (CaneManager.OCane.TryGetValue(pair.Key, out CaneManager.CaneItem c) && c == pair.Value)
                    {
                        if (__state == null) __state = new List<KeyValuePair<string, CaneManager.CaneItem>>();
                        __state.Add(pair);
                        CaneManager.OCane.Remove(pair.Key);
                    }
                }
            }

            /// <summary>
            /// A finalizer runs even when the write throws, so the removed records return to the
            /// table either way. Being void, it leaves any exception to propagate.
            /// </summary>
            [HarmonyFinalizer]
            private static void Finalizer(List<KeyValuePair<string, CaneManager.CaneItem>> __state)
            {
                if (__state == null || CaneManager.OCane == null) return;
                foreach (KeyValuePair<string, CaneManager.CaneItem> pair in __state)
                    CaneManager.OCane[pair.Key] = pair.Value;
            }
        }

        /// <summary>
        /// Switching to no item switches to the default cane.
        /// </summary>
        [HarmonyPatch(typeof(M2PrSkill), "switchCane", new[] { typeof(NelItem), typeof(int), typeof(bool) })]
        private static class Patch_M2PrSkill_SwitchCaneItem_Addons
        {
            [HarmonyPrefix]
            private static bool Prefix(M2PrSkill __instance, NelItem Itm, bool binary_loading)
            {
                // Only a null item is redirected. A real item, or a game without a default cane,
                // goes through the original method.
                if (Itm != null || CaneManager.DefaultCane == null) return true;
                // The CaneItem overload is called directly with the default cane and 0, skipping
                // the item-based lookup.
                __instance.switchCane(CaneManager.DefaultCane, 0, binary_loading);
                return false;
            }
        }
    }
}
