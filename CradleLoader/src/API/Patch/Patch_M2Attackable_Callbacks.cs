/*
 * Harmony patches that publish combat events after game methods run. HP and MP damage use the
 * method's return value. Cures and the applyDamage overloads of PR and NelEnemy compare hp and mp
 * saved by a prefix in __state with the values after the call. Status patches check whether the
 * status was present before Add or removeBit to choose refresh, add or remove. They skip
 * everything while GameStateWatch.Rebuilding is set or the owner is not an M2Attackable. Knockback
 * is published on every call with its velocity v0.
 */
using System;
using CradleLoader.API;
using HarmonyLib;
using m2d;
using nel;

namespace CradleLoader.API.Patch
{
    // ダメージ・回復・ステータス・ノックバックの発火点。

    [HarmonyPatch(typeof(M2Attackable), "applyHpDamage", new Type[] { typeof(int), typeof(bool), typeof(AttackInfo) })]
    internal static class Patch_M2Attackable_applyHpDamage_Callbacks
    {
        [HarmonyPostfix]
        private static void Postfix(M2Attackable __instance, int __result)
        {
            // A zero return publishes nothing; otherwise the return goes out with hp read after
            // the call.
            if (__result == 0) return;
            GameCallbackChannels.HpDamageApplied.Publish(() => new HpDamageAppliedEventArgs(__instance, __result, __instance.hp));
        }
    }

    [HarmonyPatch(typeof(M2Attackable), "applyMpDamage", new Type[] { typeof(int), typeof(bool), typeof(AttackInfo) })]
    internal static class Patch_M2Attackable_applyMpDamage_Callbacks
    {
        [HarmonyPostfix]
        private static void Postfix(M2Attackable __instance, int __result)
        {
            // Same as the HP patch, with mp read after the call.
            if (__result == 0) return;
            GameCallbackChannels.MpDamageApplied.Publish(() => new MpDamageAppliedEventArgs(__instance, __result, __instance.mp));
        }
    }

    [HarmonyPatch(typeof(M2Attackable), "cureHp", new Type[] { typeof(int) })]
    internal static class Patch_M2Attackable_cureHp_Callbacks
    {
        [HarmonyPrefix]
        private static void Prefix(M2Attackable __instance, out int __state) => __state = __instance.hp;

        [HarmonyPostfix]
        private static void Postfix(M2Attackable __instance, int __state)
        {
            // The actual change is reported, not the amount asked for: hp 40 before and 50 after
            // gives 10, sent with an MP part of 0; no change or a drop publishes nothing.
            int delta = __instance.hp - __state;
            if (delta > 0)
                GameCallbackChannels.RecoveryApplied.Publish(() => new RecoveryAppliedEventArgs(__instance, delta, 0));
        }
    }

    [HarmonyPatch(typeof(M2Attackable), "cureMp", new Type[] { typeof(int) })]
    internal static class Patch_M2Attackable_cureMp_Callbacks
    {
        [HarmonyPrefix]
        private static void Prefix(M2Attackable __instance, out int __state) => __state = __instance.mp;

        [HarmonyPostfix]
        private static void Postfix(M2Attackable __instance, int __state)
        {
            // Mirror of cureHp, with the amount in the MP slot and 0 for HP.
            int delta = __instance.mp - __state;
            if (delta > 0)
                GameCallbackChannels.RecoveryApplied.Publish(() => new RecoveryAppliedEventArgs(__instance, 0, delta));
        }
    }

    // 状態異常。既にあった場合は更新として通知する。
    [HarmonyPatch(typeof(M2Ser), "Add")]
    internal static class Patch_M2Ser_Add_Callbacks
    {
        /// <summary>
        /// Presence before the call picks the event: a status already present means
        /// StatusRefreshed, otherwise StatusAdded.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(M2Ser __instance, SER ser, out bool __state) => __state = __instance.has(ser);

        [HarmonyPostfix]
        private static void Postfix(M2Ser __instance, SER ser, bool __state, M2SerItem __result)
        {
            // A null result from Add publishes nothing.
            if (GameStateWatch.Rebuilding || __result == null || !(__instance.Mv is M2Attackable target)) return;
            if (__state) GameCallbackChannels.StatusRefreshed.Publish(() => new StatusChangedEventArgs(target, ser));
            else GameCallbackChannels.StatusAdded.Publish(() => new StatusChangedEventArgs(target, ser));
        }
    }

    [HarmonyPatch(typeof(M2Ser), "removeBit")]
    internal static class Patch_M2Ser_removeBit_Callbacks
    {
        /// <summary>
        /// Tests the status bit directly in ser_bits; SER value 3 checks 1L &lt;&lt; 3 = 8, and
        /// only a status set before the call is reported as removed.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(M2Ser __instance, SER ser, out bool __state)
            => __state = (__instance.ser_bits & (1L << (int)ser)) != 0L;

        [HarmonyPostfix]
        private static void Postfix(M2Ser __instance, SER ser, bool __state)
        {
            if (!__state || GameStateWatch.Rebuilding || !(__instance.Mv is M2Attackable target)) return;
            GameCallbackChannels.StatusRemoved.Publish(() => new StatusChangedEventArgs(target, ser));
        }
    }

    [HarmonyPatch(typeof(NelEnemy), "addKnockbackVelocity", new Type[] { typeof(float), typeof(AttackInfo), typeof(M2Attackable), typeof(FOCTYPE) })]
    internal static class Patch_NelEnemy_addKnockbackVelocity_Callbacks
    {
        // Published on every call, whatever the velocity, with no check of its effect.
        [HarmonyPostfix]
        private static void Postfix(NelEnemy __instance, float v0)
            => GameCallbackChannels.KnockbackApplied.Publish(() => new KnockbackAppliedEventArgs(__instance, v0));
    }

    [HarmonyPatch(typeof(PR), "addKnockbackVelocity", new Type[] { typeof(float), typeof(AttackInfo), typeof(M2Attackable), typeof(FOCTYPE) })]
    internal static class Patch_PR_addKnockbackVelocity_Callbacks
    {
        [HarmonyPostfix]
        private static void Postfix(PR __instance, float v0)
            => GameCallbackChannels.KnockbackApplied.Publish(() => new KnockbackAppliedEventArgs(__instance, v0));
    }

    // 攻撃を受けた時。HITTYPE は参照渡しなので型を明示して対象を取り、HPとMPの前後を比べる。
    [HarmonyPatch]
    internal static class Patch_PR_applyDamage_Callbacks
    {
        private static System.Reflection.MethodBase TargetMethod()
            => AccessTools.Method(typeof(PR), "applyDamage", new Type[] { typeof(NelAttackInfo), typeof(HITTYPE).MakeByRefType(), typeof(bool) });

        [HarmonyPrefix]
        private static void Prefix(PR __instance, out (int, int) __state) => __state = (__instance.hp, __instance.mp);

        [HarmonyPostfix]
        private static void Postfix(PR __instance, (int, int) __state)
        {
            // Positive numbers are amounts lost: hp 100 to 70 with mp unchanged gives (30, 0). A
            // gain gives a negative value. The event fires when either part is non-zero.
            int hp = __state.Item1 - __instance.hp;
            int mp = __state.Item2 - __instance.mp;
            if (hp != 0 || mp != 0)
                GameCallbackChannels.DamageApplied.Publish(() => new DamageAppliedEventArgs(__instance, hp, mp));
        }
    }

    [HarmonyPatch]
    internal static class Patch_NelEnemy_applyDamage_Callbacks
    {
        private static System.Reflection.MethodBase TargetMethod()
            => AccessTools.Method(typeof(NelEnemy), "applyDamage", new Type[] { typeof(NelAttackInfo), typeof(HITTYPE).MakeByRefType(), typeof(bool) });

        [HarmonyPrefix]
        private static void Prefix(NelEnemy __instance, out (int, int) __state) => __state = (__instance.hp, __instance.mp);

        [HarmonyPostfix]
        private static void Postfix(NelEnemy __instance, (int, int) __state)
        {
            // Same before-and-after comparison as the PR patch, applied to enemies.
            int hp = __state.Item1 - __instance.hp;
            int mp = __state.Item2 - __instance.mp;
            if (hp != 0 || mp != 0)
                GameCallbackChannels.DamageApplied.Publish(() => new DamageAppliedEventArgs(__instance, hp, mp));
        }
    }
}
