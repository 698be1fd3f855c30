/*
 * Harmony patches that publish inventory events. Add, transfers, getItem and dropManual use the
 * method's result. Reduce compares item counts around the call. clearAllItems reports only when
 * the storage had rows beforehand. Clear events are held back while GameStateWatch.Rebuilding is
 * set, or while copyFrom or readBinaryFrom runs on any storage, tracked by a depth counter.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CradleLoader.API;
using HarmonyLib;
using nel;
using NelItem = nel.NelItem;
using NelItemManager = nel.NelItemManager;

namespace CradleLoader.API.Patch
{
    // 増減。Reduce は前後の個数の差を減った数として通知する。
    [HarmonyPatch(typeof(ItemStorage), "Add", new Type[] { typeof(NelItem), typeof(int), typeof(int), typeof(ItemStorage.IRow), typeof(bool), typeof(bool) }, new ArgumentType[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out, ArgumentType.Normal, ArgumentType.Normal })]
    internal static class Patch_ItemStorage_Add_Callbacks
    {
        [HarmonyPostfix]
        private static void Postfix(ItemStorage __instance, NelItem Itm, int grade, bool execute, int __result)
        {
            // Calls with execute false, and calls whose result is zero, publish nothing.
            if (!execute || __result == 0) return;
            GameCallbackChannels.ItemAdded.Publish(() => new InventoryChangedEventArgs(__instance, Itm, __result, grade));
        }
    }

    [HarmonyPatch(typeof(ItemStorage), "Reduce", new Type[] { typeof(NelItem), typeof(int), typeof(int), typeof(bool), typeof(bool) })]
    internal static class Patch_ItemStorage_Reduce_Callbacks
    {
        [HarmonyPrefix]
        private static void Prefix(ItemStorage __instance, NelItem Itm, int grade, out int __state)
            => __state = __instance.getCount(Itm, grade);

        [HarmonyPostfix]
        private static void Postfix(ItemStorage __instance, NelItem Itm, int grade, int __state)
        {
            // Counted per item and grade: 5 before and 3 after publishes 2; an unchanged or larger
            // count publishes nothing.
            int removed = __state - __instance.getCount(Itm, grade);
            if (removed <= 0) return;
            GameCallbackChannels.ItemRemoved.Publish(() => new InventoryChangedEventArgs(__instance, Itm, removed, grade));
        }
    }

    // 一括移動。
    [HarmonyPatch(typeof(ItemStorage), "tranferItems")]
    internal static class Patch_ItemStorage_tranferItems_Callbacks
    {
        [HarmonyPostfix]
        private static void Postfix(ItemStorage __instance, ItemStorage Dest, int __result)
        {
            // Only a non-zero result publishes, and the event names both storages but carries no
            // counts.
            if (__result == 0) return;
            GameCallbackChannels.ItemsTransferred.Publish(() => new ItemsTransferredEventArgs(__instance, Dest));
        }
    }

    [HarmonyPatch(typeof(ItemStorage), "clearAllItems", new Type[] { typeof(int) })]
    internal static class Patch_ItemStorage_clearAllItems_Callbacks
    {
        // A storage with no row_max or no rows sends no event.
        [HarmonyPrefix]
        private static void Prefix(ItemStorage __instance, out bool __state)
            => __state = __instance.row_max > 0 && __instance.ARow != null && __instance.ARow.Count > 0;

        [HarmonyPostfix]
        private static void Postfix(ItemStorage __instance, int _max, bool __state)
        {
            if (!__state || GameStateWatch.Rebuilding || Patch_ItemStorage_Overwrite_SuppressCleared.Active) return;
            // row_max is read after the clear has run.
            GameCallbackChannels.StorageCleared.Publish(() => new StorageClearedEventArgs(__instance, __instance.row_max));
        }
    }

    // 既存セーブ受け渡し中だけClear通知を止める。
    [HarmonyPatch]
    internal static class Patch_ItemStorage_Overwrite_SuppressCleared
    {
        /// <summary>
        /// A counter rather than a flag, so nested copy or read calls keep suppression until the
        /// outermost one returns; the finalizer also unwinds depth when the method throws.
        /// </summary>
        private static int depth;
        internal static bool Active => depth > 0;
        /// <summary>
        /// Targets are whatever WriteTargets.Declared returns for copyFrom and readBinaryFrom on
        /// ItemStorage.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
            => WriteTargets.Declared(typeof(ItemStorage), "copyFrom", "readBinaryFrom");
        [HarmonyPrefix] private static void Prefix() => depth++;
        [HarmonyFinalizer] private static void Finalizer() => depth--;
    }

    // 入手ログ。
    [HarmonyPatch(typeof(NelItemManager), "getItem", new Type[] { typeof(NelItem), typeof(int), typeof(int), typeof(bool), typeof(bool), typeof(bool), typeof(bool) })]
    internal static class Patch_NelItemManager_getItem_Callbacks
    {
        [HarmonyPostfix]
        private static void Postfix(NelItem Itm, int grade, int __result)
        {
            // A zero result publishes nothing.
            if (__result != 0) GameCallbackChannels.ItemObtained.Publish(() => new ItemObtainedEventArgs(Itm, __result, grade));
        }
    }

    // ドロップ生成。戻値が null のときは通知しない。
    [HarmonyPatch(typeof(NelItemManager), "dropManual")]
    internal static class Patch_NelItemManager_dropManual_Callbacks
    {
        [HarmonyPostfix]
        private static void Postfix(NelItem Itm, int count, int grade, float mapx, float mapy, NelItemManager.NelItemDrop __result)
        {
            // The drop position is sent as a Vector2 built from mapx and mapy.
            if (__result == null) return;
            GameCallbackChannels.DropCreated.Publish(() => new DropCreatedEventArgs(__result, Itm, count, grade, new UnityEngine.Vector2(mapx, mapy)));
        }
    }
}
