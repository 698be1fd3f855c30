/*
 * Stores a glow style for each custom staff: five colours derived from the staff's colour, an
 * optional shape parsed from its glow path, and a head offset. Two Harmony patches read these
 * styles while the player animator draws. One recolours the held magic sphere and, for a shaped
 * staff, draws triangle fans on an additive and a subtractive mesh in place of the energy ball.
 * The other shifts the cane target along the rod layer by the head offset. A weak table marks the
 * trace drawers that were recoloured, so their stock colours and ball are put back once the player
 * returns to a stock staff.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using nel;
using XX;
using UnityEngine;
using CradleLoader.Addons.Authoring;
using CradleLoader.Addons.Definitions;

namespace CradleLoader.Addons.Adapters
{
    /// <summary>
    /// The sphere effect's colours and glow shapes for addon staffs.
    /// </summary>
    internal static class AliceStaffGlow
    {
        /// <summary>
        /// Number of sphere draws done with a custom style.
        /// </summary>
        internal static int CustomDraws;

        /// <summary>
        /// This is the colour the ElecTraceDrawer receives as its inner edge colour for a staff in
        /// the game's own colour. The RGB part of this value is also what AliceStaffAdapter
        /// compares against.
        /// </summary>
        private const uint GameGlowArgb = 0xFFBAF4FFu;

        internal sealed class Style
        {
            /// <summary>
            /// True only for a staff in the game's colour without a shape. Such staffs are drawn
            /// entirely by the game.
            /// </summary>
            public bool Vanilla;
            public uint InnerCenter, InnerEdge, InnerEnd;
            public uint OuterStart, OuterEnd;
            /// <summary>
            /// Rod-layer offset used by the cane-target patch. A value of 0 turns that patch off
            /// for the staff.
            /// </summary>
            public float HeadY;

            /// <summary>
            /// Triangle-fan outlines in mesh units, one per part; empty for
            /// staffs without a declared shape.
            /// </summary>
            public float[][] Shape;
        }

        /// <summary>
        /// Keyed by object reference. AliceStaffAdapter reuses the same CaneItem across
        /// registrations, so Set overwrites the existing entry rather than adding a new one.
        /// </summary>
        private static readonly Dictionary<CaneManager.CaneItem, Style> styles =
            new Dictionary<CaneManager.CaneItem, Style>();

        /// <summary>Drawers whose colours were changed for a custom staff.</summary>
        private static readonly ConditionalWeakTable<ElecTraceDrawer, object> recolored =
            new ConditionalWeakTable<ElecTraceDrawer, object>();
        /// <summary>
        /// The weak table is only a marker set. Its value is never read, and one shared object
        /// serves every entry.
        /// </summary>
        private static readonly object recoloredMark = new object();

        internal static void Set(CaneManager.CaneItem cane, ItemStaffInfo staff)
        {
            // An unreadable glow path leaves an empty shape. The error is reported, and the staff
            // still gets its colours and the normal energy ball.
            float[][] shape = new float[0][];
            if (AddonStaffStats.TryFlattenGlowPath(staff.GlowPath ?? string.Empty, out List<float[]> parts, out string glowError))
            {
                shape = new float[parts.Count][];
                for (int i = 0; i < parts.Count; i++) shape[i] = ToMeshUnits(parts[i]);
            }
            else AddonDiagnostics.Report(new InvalidOperationException(glowError), "reading the glow shape of staff " + cane.key);
            uint argb = staff.ColorArgb;
            bool vanilla = (argb & 0xFFFFFF) == 0xBAF4FF;
            // A staff in the game's colour with a shape is not Vanilla. It is drawn by the custom
            // path, but with the stock palette set below.
            Style style = new Style { Vanilla = vanilla && shape.Length == 0, HeadY = staff.HeadY, Shape = shape };
            if (vanilla)
            {
                // This is the stock palette. The two outer values are the same ones the draw patch
                // restores on ElecTraceDrawer when returning to a stock staff.
                style.InnerCenter = 0xCCF8FDFFu;
                style.InnerEdge = GameGlowArgb;
                style.InnerEnd = 0x993DA1A1u;
                style.OuterStart = 0x55FFC35Cu;
                style.OuterEnd = 0x33A8761Fu;
            }
            else ComputeColors(argb, style);
            styles[cane] = style;
        }

        /// <summary>See AliceStaffAdapter.Unregister.</summary>
        internal static void Remove(CaneManager.CaneItem cane)
        {
            if (cane != null) styles.Remove(cane);
        }

        internal static bool TryGetStyle(CaneManager.CaneItem cane, out Style style)
        {
            style = null;
            return cane != null && styles.TryGetValue(cane, out style);
        }

        /// <summary>
        /// For red (255, 0, 0) the glow is (163.2, 0, 0), and the results are InnerCenter
        /// 0xCCFFD9D9, InnerEdge 0xFFFF0000, InnerEnd 0x998C0000, OuterStart 0x555CFFFF and
        /// OuterEnd 0x3337FFFF. The outer colours are 255 minus the glow because they go on the
        /// subtractive mesh.
        /// </summary>
        private static void ComputeColors(uint argb, Style style)
        {
            float[] c = { (argb >> 16) & 0xFF, (argb >> 8) & 0xFF, argb & 0xFF };
            float max = Math.Max(c[0], Math.Max(c[1], c[2]));
            float min = Math.Min(c[0], Math.Min(c[1], c[2]));
            // The spread is floored at 1, so a grey input with min equal to max gives a glow of
            // all zeros instead of dividing by zero.
            float sat = Math.Max(1f, max - min);
            var glow = new float[3];
            // The grey part of the colour is removed, and the rest is scaled so the strongest
            // channel reaches 64% of the colour's maximum. For (200, 100, 50): min is 50, spread
            // is 150, and the glow is (128, 42.7, 0).
            for (int i = 0; i < 3; i++) glow[i] = (c[i] - min) / sat * max * 0.64f;
            style.InnerCenter = Pack(0xCC, Mix(c[0], 0xFF, 0.85f), Mix(c[1], 0xFF, 0.85f), Mix(c[2], 0xFF, 0.85f));
            style.InnerEdge = Pack(0xFF, c[0], c[1], c[2]);
            style.InnerEnd = Pack(0x99, c[0] * 0.55f, c[1] * 0.55f, c[2] * 0.55f);
            style.OuterStart = Pack(0x55, 0xFF - glow[0], 0xFF - glow[1], 0xFF - glow[2]);
            style.OuterEnd = Pack(0x33, 0xFF - Mix(glow[0], c[0], 0.4f), 0xFF - Mix(glow[1], c[1], 0.4f), 0xFF - Mix(glow[2], c[2], 0.4f));
        }

        private static float Mix(float a, float b, float t) { return a + (b - a) * t; }

        private static uint Pack(float alpha, float r, float g, float b)
        {
            return (ToByte(alpha) << 24) | (ToByte(r) << 16) | (ToByte(g) << 8) | ToByte(b);
        }

        private static uint ToByte(float v)
        {
            // Values are rounded, then clamped to 0..255. For example, 300 packs as 255 and -4
            // packs as 0.
            return (uint)Math.Max(0, Math.Min(255, (int)Math.Round(v)));
        }

        /// <summary>
        /// Image pixels (64 to a unit) → mesh units; the mesh's y axis counts
        /// upward while images count down.
        /// </summary>
        private static float[] ToMeshUnits(float[] pixels)
        {
            // Points come in x, y pairs, so (64, 128) becomes (1, -2). A trailing odd value is
            // left at 0.
            var shape = new float[pixels.Length];
            for (int i = 0; i + 1 < pixels.Length; i += 2)
            {
                shape[i] = pixels[i] / 64f;
                shape[i + 1] = -pixels[i + 1] / 64f;
            }
            return shape;
        }

        /// <summary>
        /// One triangle fan of the shape, scaled and centred at (cx, cy): the
        /// centre keeps the mesh's colour, the rim takes its gradient colour.
        /// </summary>
        private static void DrawFan(MeshDrawer md, float[] shape, float cx, float cy, float scale)
        {
            int n = shape.Length / 2;
            // A fan needs at least three rim points, so shorter outlines draw nothing.
            if (n < 3) return;
            // Index 0 is the centre pushed first, and rim point k is index 1 + k. The modulo
            // closes the fan: with 4 points the triangles are (0,1,2), (0,2,3), (0,3,4) and
            // (0,4,1).
            for (int k = 0; k < n; k++) md.Tri(0, 1 + k, 1 + (k + 1) % n, false, false);
            md.Pos(cx, cy, null);
            for (int k = 0; k < n; k++) md.Pos(cx + shape[2 * k] * scale, cy + shape[2 * k + 1] * scale, md.ColGrd);
        }

        /// <summary>
        /// Draws the shape: three outer glow copies on the subtractive mesh,
        /// three inner copies and a bright centre on the additive one.
        /// </summary>
        private static void DrawShape(MeshDrawer add, MeshDrawer sub, Style style, float hx, float hy, float tz)
        {
            // Scale follows the flicker value, so at tz = 1 it is exactly 1 and lower tz shrinks
            // the shape slightly.
            float s = 0.85f + 0.15f * tz;
            C32 col = MTRX.cola;
            foreach (float[] sh in style.Shape)
            {
                sub.Col = col.Set(style.OuterStart).mulA(tz).C;
                sub.ColGrd.Set(style.OuterStart).setA(0);
                add.Col = col.Set(style.InnerCenter).mulA(tz).C;
                add.ColGrd.Set(style.InnerEdge).mulA(tz);
                // Each pass draws at 100%, 92% and 84% of size. At s = 1 the outer copies span
                // 2.5, 2.3 and 2.1 times the outline on the subtractive mesh.
                for (int k = 0; k < 3; k++)
                {
                    float icn = 1f - 0.08f * k;
                    DrawFan(sub, sh, hx, hy, s * 2.5f * icn);
                    DrawFan(add, sh, hx, hy, s * icn);
                }
                // With the gradient set to the centre colour, the half-size fan is a flat bright
                // core over the inner copies.
                add.ColGrd.Set(style.InnerCenter).mulA(tz);
                DrawFan(add, sh, hx, hy, s * 0.5f);
            }
        }

        /// <summary>
        /// Stock staffs take the game's own drawing untouched; custom staffs
        /// get their own colours and, when declared, their own shape.
        /// </summary>
        [HarmonyPatch(typeof(PrAnimator), "drawEffectMagicElecInner")]
        private static class Patch_PrAnimator_DrawEffectMagicElecInner
        {
            [HarmonyPrefix]
            private static bool Prefix(PrAnimator __instance, EffectItem E, m2d.M2DrawBinder Ed, ref bool __result)
            {
                ElecTraceDrawer ET = __instance.HoldMagicElec;
                // Without a held trace drawer there is nothing to recolour, so the game draws as
                // usual.
                if (ET == null) return true;
                PrNoelAnimator noel = __instance as PrNoelAnimator;
                if (noel == null
                    || !TryGetStyle(noel.CurCane, out Style style) || style.Vanilla)
                {
                    // Back on a stock staff: restore the stock outer colours
                    // and ball once
                    if (recolored.TryGetValue(ET, out _))
                    {
                        ET.OutColor(0x55FFC35Cu).OutEndColor(0x33A8761Fu).BallRadius(2f, 11f);
                        recolored.Remove(ET);
                    }
                    return true;
                }
                // The drawer is marked so the stock colours are restored only once, on the first
                // stock-staff frame after a custom one.
                if (!recolored.TryGetValue(ET, out _)) recolored.Add(ET, recoloredMark);
                m2d.Map2d mp = __instance.Mp;
                var md = E.EF.MeshInit(new MeshDrawerInfo("", false, BLEND.ADD, null, 0), 0f, 0f, out bool fresh);
                MeshDrawer sub = E.EF.MeshInit(new MeshDrawerInfo("", false, BLEND.SUB, null, 0), 0f, 0f, out fresh);
                // Positions below are passed in effect-screen coordinates, so the mesh bases are
                // zeroed to avoid shifting them a second time.
                md.base_x = md.base_y = sub.base_x = sub.base_y = 0f;
                // A shaped orb replaces the energy ball
                if (style.Shape.Length != 0) ET.BallRadius(0f, 0f);
                else ET.BallRadius(2f, 11f);
                Vector2 p = __instance.FD_ElecGetPos();
                float hx = mp.ux2effectScreenx(mp.map2ux(p.x));
                float hy = mp.uy2effectScreeny(mp.map2uy(p.y));
                // hx and hy are in mesh units, and the trace drawer takes pixels at 64 to a unit.
                if (ET.need_fine_pos) ET.Add(hx * 64f, hy * 64f);
                // The flicker is capped at 1 and multiplies the alpha of every inner colour and of
                // the shape.
                float tz = X.Mn(1f, 0.8f + 0.16f * X.COSI(E.af, 3.19f) + 0.16f * X.COSI(E.af + 333f, 13.22f));
                C32 col0 = MTRX.cola;
                ET.InnerColor(col0.Set(style.InnerCenter).mulA(tz).rgba, col0.Set(style.InnerEdge).mulA(tz).rgba)
                    .InnerEndColor(col0.Set(style.InnerEnd).mulA(tz).rgba);
                ET.OutColor(style.OuterStart).OutEndColor(style.OuterEnd);
                if (style.Shape.Length != 0) DrawShape(md, sub, style, hx, hy, tz);
                ET.draw(md, sub, X.AF_EF);
                CustomDraws++;
                // The game's own draw is skipped, and true is returned in its place.
                __result = true;
                return false;
            }
        }

        /// <summary>
        /// For a staff with a head offset, the cane target is moved along the
        /// rod layer by that offset. If the game leaves the target unset, the
        /// previous target is restored.
        /// </summary>
        [HarmonyPatch(typeof(PrNoelAnimator), "reentryMainMeshFrameInnerEnableLayer")]
        private static class Patch_PrNoelAnimator_ReentryMainMeshFrameInnerEnableLayer
        {
            [HarmonyPrefix]
            private static void Prefix(PrNoelAnimator __instance, PrPoseContainer.NFrame CurFrame, int i, PixelLiner.PxlLayer L, out HeadState __state)
            {
                __state = null;
                // The patch acts only on the rod layer of a staff whose head offset is non-zero.
                if (CurFrame == null || i != CurFrame.rod_layer
                    || !TryGetStyle(__instance.CurCane, out Style style) || style.HeadY == 0f) return;
                __state = new HeadState { X = __instance.cane_target_x, Y = __instance.cane_target_y, HeadY = style.HeadY, Layer = L };
                // NaN marks the target as not set, so the postfix can tell whether the game wrote
                // a new target during this call.
                __instance.cane_target_x = float.NaN;
            }

            [HarmonyPostfix]
            private static void Postfix(PrNoelAnimator __instance, HeadState __state)
            {
                if (__state == null) return;
                if (float.IsNaN(__instance.cane_target_x))
                {
                    Restore(__instance, __state);
                    return;
                }
                // The head offset runs along the layer's local vertical axis. It is scaled by zmy
                // and rotated by the layer's angle, then converted with rCLENB. The y part is
                // subtracted to flip it for the cane target's axis.
                Vector2 offset = X.ROTV2e(new Vector2(0f, -__state.HeadY * __state.Layer.zmy), -__state.Layer.rotR);
                __instance.cane_target_x += offset.x * __instance.Mp.rCLENB;
                __instance.cane_target_y -= offset.y * __instance.Mp.rCLENB;
            }

            [HarmonyFinalizer]
            private static Exception Finalizer(PrNoelAnimator __instance, HeadState __state, Exception __exception)
            {
                // If the original method throws while the target still holds the NaN marker, the
                // saved target is put back. The exception is then returned so it still propagates.
                if (__exception != null && __state != null && float.IsNaN(__instance.cane_target_x))
                    Restore(__instance, __state);
                return __exception;
            }

            private static void Restore(PrNoelAnimator noel, HeadState state)
            {
                noel.cane_target_x = state.X;
                noel.cane_target_y = state.Y;
            }
        }

        private sealed class HeadState
        {
            public float X;
            public float Y;
            public float HeadY;
            public PixelLiner.PxlLayer Layer;
        }
    }
}
