/*
 * Keeps a table of add-on grenade definitions by item key and patches three points of the game's
 * bomb code. When a registered item is thrown, the creation patch builds the magic itself with the
 * add-on's kind, damage and radius; items not in the table fall through to the original method.
 * While such a bomb draws, its colours are swapped for the add-on's and restored afterwards. When
 * its phase reaches 96 modulo 100, the add-on's OnExplode handler is called once.
 */
using System;
using System.Collections.Generic;
using CradleLoader.Addons.Definitions;
using CradleLoader.Addons.Runtime;
using HarmonyLib;
using nel;

namespace CradleLoader.Addons.Adapters;

/// <summary>
/// Runs Addons grenades through the ALICE throw pipeline — recipe, stomach mixer, battle item panel all reused —
/// branching only at `M2PrSkill.CreateMagicForItemBomb` and `MgItemBomb.draw`/`run`. Vanilla ids flow through
/// unchanged: an item not registered here takes the pre-existing path.
/// </summary>
internal static class AliceGrenadeAdapter
{
    /// <summary>
    /// Saved copies of the bomb's five colour fields, so the draw finalizer can put them back.
    /// </summary>
    private struct BombColors
    {
        public uint Add0;
        public uint Add1;
        public uint Sub0;
        public uint Sub1;
        public uint SubCircle;
    }

    private sealed class Explosion : IGrenadeExplosion
    {
        internal Explosion(string itemId, int grade, float x, float y, float radius)
        {
            ItemId = itemId;
            Grade = grade;
            X = x;
            Y = y;
            Radius = radius;
        }

        public string ItemId { get; }
        public int Grade { get; }
        public float X { get; }
        public float Y { get; }
        public float Radius { get; }
    }

    /// <summary>
    /// Item key to definition, compared ordinally; being listed here is what sends an item down the
    /// add-on path.
    /// </summary>
    private static readonly Dictionary<string, ItemDefinition> grenades = new(StringComparer.Ordinal);

    /// <summary>
    /// Counts add-on explosions and rises even when there is no behavior.
    /// </summary>
    internal static int Explosions { get; private set; }

    internal static void Register(NelItem item, ItemDefinition definition)
    {
        grenades[item.key] = definition;
    }

    internal static void Unregister(string key)
    {
        if (key != null) grenades.Remove(key);
    }

    internal static bool TryGet(string key, out ItemDefinition definition)
    {
        definition = null;
        return key != null && grenades.TryGetValue(key, out definition);
    }

    private static MGKIND KindOf(string type)
    {
        // Unknown or null types fall back to BOMB_SIMPLE.
        return type switch
        {
            "Stun" => MGKIND.BOMB_MONEY,
            "Magic" => MGKIND.BOMB_MAGIC,
            _ => MGKIND.BOMB_SIMPLE,
        };
    }

    private static float Lerp(float[] values, float g)
    {
        // A single value is used at every grade; otherwise the first two values are interpolated
        // by g, e.g. {10, 30} at g 0.5 gives 20. Any further values are ignored, and an empty
        // array throws.
        return values.Length <= 1 ? values[0] : values[0] + (values[1] - values[0]) * g;
    }

    private static bool TryGetFromBomb(MagicItem mg, out ItemDefinition definition)
    {
        definition = null;
        // Add-on bombs are recognised by the item stored in the bomb's MgBombMem.
        return mg != null && mg.Other is MgItemBomb.MgBombMem m && m.Data != null && TryGet(m.Data.key, out definition);
    }

    [HarmonyPatch(typeof(M2PrSkill), nameof(M2PrSkill.CreateMagicForItemBomb))]
    private static class Patch_M2PrSkill_CreateMagicForItemBomb_Addons
    {
        [HarmonyPrefix]
        private static bool Prefix(PR Pr, NelItem Itm, int grade, ref MagicItem __result)
        {
            // Returning true lets the original method run for items not registered here.
            if (Itm == null || !TryGet(Itm.key, out var definition)) return true;
            var grenade = definition.Grenade;
            var mg = Pr.NM2D.MGC.setMagic(Pr, KindOf(grenade.Type), MGHIT.STAMP | MGHIT.ENEMY);
            ((MgItemBomb.MgBombMem)mg.Other).InitItem(Itm, grade);
            // g comes from the game's ZLINE of the grade over 4 and drives all three
            // interpolations.
            var g = XX.X.ZLINE(grade, 4f);
            // Interpolated damage is truncated to int.
            mg.Atk0.hpdmg0 = (int)Lerp(grenade.Damage, g);
            mg.Atk0.mpdmg0 = (int)Lerp(grenade.MpDamage, g);
            mg.Mn._1.thick = Lerp(grenade.Radius, g);
            __result = mg;
            // Returning false skips the original method, so its own setup never runs for this
            // item.
            return false;
        }
    }

    [HarmonyPatch(typeof(MgItemBomb), nameof(MgItemBomb.draw))]
    private static class Patch_MgItemBomb_Draw_Addons
    {
        [HarmonyPrefix]
        private static void Prefix(MgItemBomb __instance, MagicItem Mg, out BombColors? __state)
        {
            __state = null;
            // Only add-on bombs that have a colour are recoloured; otherwise __state stays null
            // and the finalizer does nothing.
            if (!TryGetFromBomb(Mg, out var definition) || definition.Grenade.ColorArgb is not { } argb) return;
            var warm = argb & 0xFFFFFFu;
            // cool is the RGB complement of warm, e.g. warm 0xFF8000 gives cool 0x007FFF; the
            // alpha byte of argb is dropped.
            var cool = 0xFFFFFF - warm;
            // The colours are fields of the MgItemBomb instance, not of this bomb's MagicItem, so
            // the originals are saved before they are overwritten.
            __state = new BombColors { Add0 = __instance.col_stroke_add0, Add1 = __instance.col_stroke_add1, Sub0 = __instance.col_stroke_sub0, Sub1 = __instance.col_stroke_sub1, SubCircle = __instance.col_explode_sub_circle };
            // Add strokes take warm at full and at zero alpha; sub strokes and the explosion
            // circle take cool at partial alphas.
            __instance.col_stroke_add0 = 0xFF000000 | warm;
            __instance.col_stroke_add1 = warm;
            __instance.col_stroke_sub0 = 0x99000000 | cool;
            __instance.col_stroke_sub1 = cool;
            __instance.col_explode_sub_circle = 0x77000000 | cool;
        }

        [HarmonyFinalizer]
        private static void Finalizer(MgItemBomb __instance, BombColors? __state)
        {
            if (__state is { } c)
            {
                __instance.col_stroke_add0 = c.Add0;
                __instance.col_stroke_add1 = c.Add1;
                __instance.col_stroke_sub0 = c.Sub0;
                __instance.col_stroke_sub1 = c.Sub1;
                __instance.col_explode_sub_circle = c.SubCircle;
            }
        }
    }

    [HarmonyPatch(typeof(MgItemBomb), nameof(MgItemBomb.run))]
    private static class Patch_MgItemBomb_Run_Addons
    {
        [HarmonyPrefix]
        private static void Prefix(MagicItem Mg, out bool __state)
        {
            // Records whether this add-on bomb was still below phase 96 (modulo 100) before run.
            __state = Mg != null && Mg.phase % 100 < 96 && TryGetFromBomb(Mg, out _);
        }

        [HarmonyPostfix]
        private static void Postfix(MagicItem Mg, bool __state)
        {
            // Fires only on the call that moves the phase to 96, so OnExplode runs once per
            // explosion and not on every later frame at that phase.
            if (!__state || Mg.phase % 100 != 96 || !TryGetFromBomb(Mg, out var definition)) return;
            var mem = (MgItemBomb.MgBombMem)Mg.Other;
            // The radius reported is the thick value set at creation from the interpolated radius.
            var explosion = new Explosion(definition.Id, mem.grade, Mg.sx, Mg.sy, Mg.Mn._1.thick);
            Explosions++;
            if (definition.BehaviorType == null) return;
            try { (AddonRuntime.Catalog?.CreateBehavior(definition) as IGrenadeBehavior)?.OnExplode(explosion); }
            catch (Exception e) { AddonDiagnostics.Report(e, "running OnExplode of Addons grenade " + definition.Id); }
        }
    }
}
