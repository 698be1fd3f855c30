/*
 * Adds faction rules on top of the game's hit tests, enemy magic hit bits, enemy target search and
 * enemy colouring, using Harmony hooks. Apply scans the game assemblies and patches every concrete
 * can_hit and getHitType declaration, then patches a fixed set of methods. The M2Ray.Cast prefix
 * may add the enemy side bit to a player-only ray, and its finalizer removes it. Both share the
 * casts stack with the getHitType postfixes, which look at the top entry to strip that borrowed
 * bit from bodies that have no faction. The colour postfixes find the owning enemy through the
 * drawer's animator before they tint anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using m2d;
using nel;
using UnityEngine;
using XX;

namespace CradleLoader.AI
{
    /// <summary>
    /// Join-side patches. No faction => zero behaviour change (one dictionary miss per candidate).
    /// AI-controlled bodies are threats to AI-controlled enemies.
    /// </summary>
    internal static class AIFactionPatches
    {
        /// <summary>
        /// Set on the first Apply call, so a second call does not patch every method again with
        /// another Harmony instance.
        /// </summary>
        private static bool applied;

        internal static void Apply()
        {
            if (applied)
            {
                return;
            }
            applied = true;

            var harmony = new Harmony("CradleLoader.AI.Faction");
            var afterCanHit = new HarmonyMethod(typeof(AIFactionPatches), nameof(AfterCanHit));
            var afterGetHitType = new HarmonyMethod(typeof(AIFactionPatches), nameof(AfterGetHitType));
            var afterOtherGetHitType = new HarmonyMethod(typeof(AIFactionPatches), nameof(AfterOtherGetHitType));

            // Patch every declared implementation, skipping abstract ones.
            foreach (var assembly in new[] { typeof(M2Attackable).Assembly, typeof(NelEnemy).Assembly, typeof(AIFactionPatches).Assembly }.Distinct())
            {
                // Distinct() keeps an assembly from being scanned twice when two of the listed
                // types live in the same assembly.
                foreach (var type in CLAPI.Types.Of(assembly))
                {
                    // Open generic types and interfaces have no concrete method bodies to patch,
                    // so they are skipped.
                    if (type.ContainsGenericParameters || type.IsInterface)
                    {
                        continue;
                    }
                    // The else-if means an attackable body never also gets the plain strip-only
                    // postfix.
                    if (typeof(M2Attackable).IsAssignableFrom(type))
                    {
                        PatchDeclared(harmony, type, "can_hit", typeof(RAYHIT), afterCanHit);
                        PatchDeclared(harmony, type, "getHitType", typeof(HITTYPE), afterGetHitType);
                    }
                    else if (typeof(IM2RayHitAble).IsAssignableFrom(type))
                    {
                        PatchDeclared(harmony, type, "getHitType", typeof(HITTYPE), afterOtherGetHitType);
                    }
                }
            }

            // Inside this lambda, a patch that throws stops every patch after it in the block from
            // being applied.
            CLAPI.Errors.Guard(() =>
            {
                // The prefix and finalizer form a pair: every Cast pushes one entry and pops one
                // entry, even when the body throws.
                harmony.Patch(AccessTools.Method(typeof(M2Ray), nameof(M2Ray.Cast)),
                    prefix: new HarmonyMethod(typeof(AIFactionPatches), nameof(BeforeCast)),
                    finalizer: new HarmonyMethod(typeof(AIFactionPatches), nameof(AfterCast)));

                harmony.Patch(AccessTools.PropertyGetter(typeof(NelEnemy), nameof(NelEnemy.mg_hit)),
                    postfix: new HarmonyMethod(typeof(AIFactionPatches), nameof(AfterMgHit)));

                // The overload is chosen by its parameter types, so a same-named method with a
                // different signature is not matched.
                harmony.Patch(AccessTools.Method(typeof(EnemyMeshDrawer), "BasicColorInit", new Type[] { typeof(MeshDrawer) }),
                    postfix: new HarmonyMethod(typeof(AIFactionPatches), nameof(AfterBasicColorInit)));

                harmony.Patch(AccessTools.Method(typeof(EnemyAnimatorPxl), "clearBaseMd", new Type[0]),
                    postfix: new HarmonyMethod(typeof(AIFactionPatches), nameof(AfterClearBaseMd)));

                harmony.Patch(AccessTools.Method(typeof(NAI), nameof(NAI.SearchPlayerDefaultS)),
                    postfix: new HarmonyMethod(typeof(AIFactionPatches), nameof(AfterSearchPlayerDefault)));

                harmony.Patch(AccessTools.Method(typeof(EnemyMeshDrawer), "setBorderColor", new Type[] { typeof(C32) }),
                    postfix: new HarmonyMethod(typeof(AIFactionPatches), nameof(AfterSetBorderColor)));
            }, "applying AI faction patches");
        }

        private static void PatchDeclared(Harmony harmony, Type type, string name, Type returnType, HarmonyMethod postfix)
        {
            // DeclaredOnly patches each override on the type that declares it, so an inherited
            // method is patched once and not again for each subclass. Only the overload with a
            // single M2Ray parameter is taken.
            var method = type.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new Type[] { typeof(M2Ray) }, null);
            // Skips methods with no body and same-named methods whose return type differs, because
            // the postfix rewrites a result of that exact type.
            if (method == null || method.IsAbstract || method.ReturnType != returnType)
            {
                return;
            }
            // Each method has its own try, so one failed patch is reported and the scan carries
            // on.
            try
            {
                harmony.Patch(method, postfix: postfix);
            }
            catch (Exception exc)
            {
                CLAPI.Errors.Report(exc, "CradleLoader.AI faction patch on " + type.FullName + "." + name);
            }
        }

        /// <summary>
        /// Friendly-faction veto over the subclass hit test.
        /// </summary>
        private static void AfterCanHit(M2Attackable __instance, M2Ray Ray, ref RAYHIT __result)
        {
            // A faction can only take a hit away and never adds one, so a result that already
            // misses is left alone.
            if (__result == RAYHIT.NONE)
            {
                return;
            }
            // A null ray passes a null caster to Vetoes.
            if (AiFactions.Vetoes(Ray?.Caster, __instance))
            {
                __result = RAYHIT.NONE;
            }
        }

        /// <summary>
        /// Shared by BeforeCast, AfterCast and IsAugmented. Each entry records whether that cast
        /// had EN added, so only that change is undone later.
        /// </summary>
        private static readonly Stack<(M2Ray Ray, bool Augmented)> casts = new Stack<(M2Ray, bool)>();

        /// <summary>
        /// A player-side-only cast also reaches enemies while non-player bodies hostile to enemies
        /// are on the map. A stack keeps nested casts balanced.
        /// </summary>
        private static void BeforeCast(M2Ray __instance)
        {
            // Augments only a ray that has PN without EN. A ray with PN alone is augmented; one
            // with PN|EN already reaches enemies, and one with EN alone is not player-side.
            bool augmented = AiFactions.HasEntries && (__instance.hittype & (HITTYPE.PN | HITTYPE.EN)) == HITTYPE.PN
                && AiFactions.HasNonPlayerBodiesHostileToEnemies(__instance.Mp);
            if (augmented)
            {
                __instance.hittype |= HITTYPE.EN;
            }
            // A non-augmented cast is still pushed, so each finalizer pops the entry that belongs
            // to its own cast.
            casts.Push((__instance, augmented));
        }

        /// <summary>Finalizer: an exception in the wrapped Cast body must still balance the stack.</summary>
        private static Exception AfterCast(M2Ray __instance, Exception __exception)
        {
            if (casts.Count > 0)
            {
                var entry = casts.Pop();
                if (entry.Augmented)
                {
                    // Augmentation only happens when EN was clear, so clearing EN here puts the
                    // ray back to its hittype from before the cast.
                    entry.Ray.hittype &= ~HITTYPE.EN;
                }
            }
            // Returning the exception unchanged lets it keep propagating to the caller.
            return __exception;
        }

        private static bool IsAugmented(M2Ray ray)
        {
            // Only the top entry counts, so a nested cast on another ray hides the outer ray's
            // augmentation while it runs.
            return ray != null && casts.Count > 0 && casts.Peek().Augmented && casts.Peek().Ray == ray;
        }

        /// <summary>
        /// Bodies without a faction are not hit by the enemy side bit added for an augmented cast.
        /// </summary>
        private static void StripAugmentedEn(M2Ray ray, ref HITTYPE result)
        {
            // Example: the result is EN, EX is clear and the current cast is augmented, so EN is
            // cleared and the body is not hit. When EX is set, the result is kept.
            if ((result & HITTYPE.EN) != 0 && (result & HITTYPE.EX) == 0 && IsAugmented(ray))
            {
                result &= ~HITTYPE.EN;
            }
        }

        /// <summary>
        /// Faction side-bit postfix for damageable bodies.
        /// </summary>
        private static void AfterGetHitType(M2Attackable __instance, M2Ray __0, ref HITTYPE __result)
        {
            // With neither side bit set there is nothing to override.
            if ((__result & (HITTYPE.PN | HITTYPE.EN)) == 0)
            {
                return;
            }
            string faction;
            // With no faction, the native bits stay, apart from the borrowed EN of an augmented
            // cast.
            if (!AiFactions.TryGetFaction(__instance, out faction))
            {
                StripAugmentedEn(__0, ref __result);
                return;
            }
            int overrideBits = AiFactions.SideBits(faction);
            // Non-player bodies only ever take the enemy side bit.
            if (overrideBits != 0 && !(__instance is M2AttackableP))
            {
                // Example: SideBits gives PN|EN for a non-player body, and it becomes EN alone. A
                // value of zero stays zero.
                overrideBits = (int)HITTYPE.EN;
            }
            // Only the two side bits are replaced and every other bit is kept. Example: the result
            // is PN plus other flags and the override is EN, giving EN plus the same flags. An
            // override of zero clears both side bits.
            __result = (__result & ~(HITTYPE.PN | HITTYPE.EN)) | unchecked((HITTYPE)overrideBits);
        }

        /// <summary>
        /// Side-bit override for other ray-hittable targets.
        /// </summary>
        private static void AfterOtherGetHitType(M2Ray __0, ref HITTYPE __result)
        {
            // These targets have no faction lookup, so they only lose an augmented cast's borrowed
            // EN.
            StripAugmentedEn(__0, ref __result);
        }

        /// <summary>Faction side bits for an enemy's magic hits.</summary>
        private static void AfterMgHit(NelEnemy __instance, ref MGHIT __result)
        {
            string faction;
            if (!AiFactions.TryGetFaction(__instance, out faction))
            {
                return;
            }
            // The same integer from SideBits is reinterpreted as MGHIT. It replaces PR and EN and
            // keeps every other bit, with no player/non-player collapse.
            __result = (__result & ~(MGHIT.PR | MGHIT.EN)) | unchecked((MGHIT)AiFactions.SideBits(faction));
        }

        /// <summary>Faction tint over the enemy's mesh colour.</summary>
        private static void AfterBasicColorInit(EnemyMeshDrawer __instance, MeshDrawer Md)
        {
            if (!AiFactions.HasEntries || Md == null)
            {
                return;
            }
            var owner = OwnerOf(__instance);
            Color tint;
            // The owner is null when the drawer is not an EnemyAnimatorBase.
            if (owner == null || !AiFactions.TryGetTint(owner, out tint))
            {
                return;
            }
            Md.Col = AiFactions.Tinted(Md.Col, tint);
        }

        /// <summary>
        /// An enemy without a faction may pick a hostile faction body over the player when it is closer
        /// by the native search weight.
        /// </summary>
        private static void AfterSearchPlayerDefault(NelEnemy En, float fix_awake_length, float nearcheck_thresh, float mpf_front,
            float len_add_switching, float len_add_switching_od, ref M2Attackable __result)
        {
            // Only enemies without a faction search here, because TryGetFaction returning true
            // exits at once. When no factions are registered, the native result stands.
            if (!AiFactions.HasEntries || En == null || En.Mp == null || AiFactions.TryGetFaction(En, out _))
            {
                return;
            }
            var ai = En.getAI();
            // An enemy with zero awake_length keeps the native result.
            if (ai == null || ai.awake_length == 0f)
            {
                return;
            }
            // The enemy has no faction entry, so AiFactions.Of supplies the name used for the
            // relation lookup.
            string faction = AiFactions.Of(En);
            // A lower search weight wins. With no native target the bar is 1000. Example: the
            // player weighs 300 and a hostile body 250, so the hostile body is chosen.
            float best = __result == null ? 1000f
                : NAI.getSeachPrPow(En, __result, fix_awake_length, nearcheck_thresh, mpf_front, len_add_switching, len_add_switching_od);
            var map = En.Mp;
            int count = map.count_movers;
            for (int i = 0; i < count; i++)
            {
                var candidate = map.getMv(i) as M2Attackable;
                string other;
                // A candidate must be another living body that has a faction hostile to this
                // enemy's.
                if (candidate != null && candidate != En && !candidate.destructed && candidate.is_alive
                    && AiFactions.TryGetFaction(candidate, out other) && AiFactions.RelationOf(faction, other) == AIFactionRelation.Hostile)
                {
                    float power = NAI.getSeachPrPow(En, candidate, fix_awake_length, nearcheck_thresh, mpf_front, len_add_switching, len_add_switching_od);
                    // Strict less-than means a tie keeps the native target or the earlier
                    // candidate.
                    if (power < best)
                    {
                        best = power;
                        __result = candidate;
                    }
                }
            }
        }

        /// <summary>Faction aura over the status border colour.</summary>
        private static void AfterSetBorderColor(EnemyMeshDrawer __instance, C32 C)
        {
            if (!AiFactions.HasEntries || C == null)
            {
                return;
            }
            var owner = OwnerOf(__instance);
            Color aura;
            if (owner == null || !AiFactions.TryGetAura(owner, out aura))
            {
                return;
            }
            // Colour channels in the 0..1 range are scaled to 0..255 for C32. Example: 0.5 becomes
            // 127.5.
            C.Set(aura.r * 255f, aura.g * 255f, aura.b * 255f, aura.a * 255f);
        }

        /// <summary>Re-assert the body tint after the base mesh is cleared.</summary>
        private static void AfterClearBaseMd(EnemyAnimatorPxl __instance)
        {
            if (!AiFactions.HasEntries)
            {
                return;
            }
            var owner = OwnerOf(__instance);
            Color tint;
            if (owner == null || !AiFactions.TryGetTint(owner, out tint))
            {
                return;
            }
            // Only MdNormal is re-tinted, because clearing the base mesh resets the colour that
            // AfterBasicColorInit had tinted.
            var md = __instance.MdNormal;
            if (md != null)
            {
                md.Col = AiFactions.Tinted(md.Col, tint);
            }
        }

        private static NelEnemy OwnerOf(EnemyMeshDrawer drawer)
        {
            // Drawers that are not an EnemyAnimatorBase have no owner, and every caller skips
            // tinting for them.
            var animator = drawer as EnemyAnimatorBase;
            return animator == null ? null : animator.Mv;
        }
    }
}
