/*
 * Drives the per-frame AI step and keeps native logic out of mod-controlled bodies. A prefix on
 * Map2d.mvRunPre increments a pass number. A postfix on every declared runPre of attackable bodies
 * and event items then calls AIActorRegistry.StepHost with that number, but only from the most
 * derived patched runPre of the body's runtime type. Separate Harmony prefixes skip native NAI and
 * city caster thinking for controlled movers, hold back move patterns for taken-over event items,
 * and keep ScriptedNoel from becoming the centre player. Another set answers M2MoverPr input
 * queries for ScriptedNoel from its own input flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using m2d;
using nel;
using XX;

namespace CradleLoader.AI
{
    /// <summary>
    /// The universal step: one postfix on every declared <c>runPre()</c> of attackable bodies and
    /// event items; only the body's own declaring runPre steps it.
    /// </summary>
    internal static class AIStepPatches
    {
        /// <summary>Per-frame pass counter handed to each step.</summary>
        private static long pass;
        /// <summary>
        /// Set on the first Apply call so runPre is not patched twice and patchedRunPre is not
        /// filled twice.
        /// </summary>
        private static bool applied;

        internal static void Apply()
        {
            if (applied)
            {
                return;
            }
            applied = true;

            var harmony = new Harmony("CradleLoader.AI.Step");

            // One pass marker per Map2d.mvRunPre.
            harmony.Patch(AccessTools.Method(typeof(Map2d), nameof(Map2d.mvRunPre)),
                prefix: new HarmonyMethod(typeof(AIStepPatches), nameof(BeginPass)));

            var step = new HarmonyMethod(typeof(AIStepPatches), nameof(AfterRunPre));
            foreach (var assembly in new[] { typeof(M2Attackable).Assembly, typeof(M2EventItem).Assembly, typeof(NelEnemy).Assembly, typeof(AIStepPatches).Assembly }.Distinct())
            {
                foreach (var type in CLAPI.Types.Of(assembly))
                {
                    // Only attackable bodies and event items are stepped, and other types are
                    // skipped before the method lookup.
                    if (!typeof(M2Attackable).IsAssignableFrom(type) && !typeof(M2EventItem).IsAssignableFrom(type))
                    {
                        continue;
                    }
                    var target = FindRunPre(type);
                    if (target == null)
                    {
                        continue;
                    }
                    try
                    {
                        harmony.Patch(target, postfix: step);
                        // A type is recorded only after its patch succeeds, so FindOwner never
                        // chooses a runPre that has no postfix.
                        patchedRunPre.Add(type);
                    }
                    catch (Exception exc)
                    {
                        CLAPI.Errors.Report(exc, "CradleLoader.AI step patch on " + type.FullName + ".runPre");
                    }
                }
            }
        }

        private static MethodInfo FindRunPre(Type type)
        {
            if (type.ContainsGenericParameters)
            {
                return null;
            }
            foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                // Takes the first parameterless runPre with a body that is declared on this exact
                // type. Inherited ones are found at their own declaring type.
                if (method.Name == "runPre" && method.GetParameters().Length == 0 && !method.IsAbstract)
                {
                    return method;
                }
            }
            return null;
        }

        private static void BeginPass()
        {
            // Each mvRunPre call increments the number, so all bodies stepped during one call see
            // the same value.
            pass++;
        }

        /// <summary>
        /// Runs after a patched runPre; only the nearest patched runPre in the body's own type chain
        /// steps it, so overrides that call base.runPre() do not step twice.
        /// </summary>
        private static void AfterRunPre(M2Mover __instance, MethodBase __originalMethod)
        {
            try
            {
                // Example: B derives from A, both declare runPre, and B.runPre calls base.runPre.
                // For a B instance the postfix fires after both methods, but the owner is B, so
                // only the B postfix steps the body.
                if (!IsOwnerRunPre(__instance, __originalMethod))
                {
                    return;
                }
                AIActorRegistry.StepHost(__instance, pass);
            }
            catch (Exception exc)
            {
                // The exception is reported rather than rethrown, so a failing step does not break
                // the native runPre.
                CLAPI.Errors.Report(exc, "CradleLoader.AI step");
            }
        }

        private static readonly HashSet<Type> patchedRunPre = new HashSet<Type>();
        /// <summary>
        /// Caches, for each runtime type, the nearest patched type in its chain. A null is cached
        /// too.
        /// </summary>
        private static readonly Dictionary<Type, Type> owners = new Dictionary<Type, Type>();

        private static bool IsOwnerRunPre(M2Mover host, MethodBase originalMethod)
        {
            var runtime = host.GetType();
            Type declaring;
            // Filled lazily, on the first step seen for each runtime type.
            if (!owners.TryGetValue(runtime, out declaring))
            {
                declaring = FindOwner(runtime);
                owners[runtime] = declaring;
            }
            // A host with no patched runPre in its chain is never stepped.
            return declaring != null && originalMethod.DeclaringType == declaring;
        }

        private static Type FindOwner(Type runtime)
        {
            // Walks from the runtime type up through its base types, so the most derived patched
            // type wins.
            for (var type = runtime; type != null; type = type.BaseType)
            {
                if (patchedRunPre.Contains(type))
                {
                    return type;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Suppressor: the native AI does not think for a controlled enemy.
    /// </summary>
    [HarmonyPatch(typeof(NAI), nameof(NAI.consider), new Type[] { typeof(float), typeof(float) })]
    internal static class Patch_NAI_Consider
    {
        private static bool Prefix(NAI __instance)
        {
            // Returning false skips the native consider, so the native AI does not think for an
            // enemy the registry controls.
            return !AIActorRegistry.Controls(__instance.En);
        }
    }

    /// <summary>
    /// The city caster assister does not pick a state for a controlled mover.
    /// </summary>
    [HarmonyPatch(typeof(CityCasterAITD), nameof(CityCasterAITD.consider))]
    internal static class Patch_CityCasterAITD_Consider
    {
        private static bool Prefix(CityCasterAITD __instance, ref string __result)
        {
            if (!AIActorRegistry.Controls(((CityCasterAssister)__instance).Mv))
            {
                return true;
            }
            // The native method is skipped and the caller receives a null state.
            __result = null;
            return false;
        }
    }

    /// <summary>
    /// A taken-over event item gets no native move pattern; the request is remembered instead.
    /// </summary>
    [HarmonyPatch]
    internal static class Patch_MovePat_CreateMovePattern
    {
        private static MethodBase TargetMethod()
        {
            // MakeByRefType matches the final by-reference M2MovePat parameter, so this exact
            // overload is found.
            return AccessTools.Method(typeof(M2MovePat), "createMovePattern",
                new Type[] { typeof(StringHolder), typeof(string), typeof(M2EventItem), typeof(M2MovePat).MakeByRefType() });
        }

        private static bool Prefix(StringHolder __0, string __1, M2EventItem __2)
        {
            if (!EventItemBody.IsTakenOver(__2))
            {
                return true;
            }
            // The pattern name and its holder are stored for the taken-over item, and the native
            // pattern is not created.
            EventItemBody.RememberNativePattern(__2, __1, __0);
            return false;
        }
    }

    /// <summary>
    /// Skips assignCenterPlayer for a ScriptedNoel, while every other mover goes through normally.
    /// </summary>
    [HarmonyPatch(typeof(Map2d), nameof(Map2d.assignCenterPlayer), new Type[] { typeof(M2MoverPr) })]
    internal static class Patch_ScriptedNoel_CenterPlayer
    {
        private static bool Prefix(M2MoverPr __0)
        {
            return !(__0 is ScriptedNoel);
        }
    }

    [HarmonyPatch(typeof(M2RebagachaAnnounce), "initG")]
    internal static class Patch_ScriptedNoel_Rebagacha
    {
        /// <summary>
        /// initG is skipped while ScriptedNoel.IsAppearing is true.
        /// </summary>
        private static bool Prefix()
        {
            return !ScriptedNoel.IsAppearing;
        }
    }

    /// <summary>
    /// Bridges ScriptedNoel's input state to the player input reads of M2MoverPr; the listed
    /// non-bridged reads return false for it.
    /// </summary>
    [HarmonyPatch]
    internal static class Patch_ScriptedNoel_Inputs
    {
        private enum Edge { Held, Pressed, Released }

        /// <summary>
        /// Maps each M2MoverPr query name to the edge it checks and the input flags it tests. The
        /// isAction entries combine all three flags, so any one of them counts.
        /// </summary>
        private static readonly Dictionary<string, (Edge edge, ScriptedNoelInput input)> Inputs = new Dictionary<string, (Edge, ScriptedNoelInput)>
        {
            ["isAtkO"] = (Edge.Held, ScriptedNoelInput.Attack),
            ["isAtkPD"] = (Edge.Pressed, ScriptedNoelInput.Attack),
            ["isAtkU"] = (Edge.Released, ScriptedNoelInput.Attack),
            ["isEvadeO"] = (Edge.Held, ScriptedNoelInput.Evade),
            ["isEvadePD"] = (Edge.Pressed, ScriptedNoelInput.Evade),
            ["isEvadeU"] = (Edge.Released, ScriptedNoelInput.Evade),
            ["isMagicO"] = (Edge.Held, ScriptedNoelInput.Magic),
            ["isMagicStickO"] = (Edge.Held, ScriptedNoelInput.Magic),
            ["isMagicNeutralO"] = (Edge.Held, ScriptedNoelInput.Magic),
            ["isMagicPD"] = (Edge.Pressed, ScriptedNoelInput.Magic),
            ["isMagicStickPD"] = (Edge.Pressed, ScriptedNoelInput.Magic),
            ["isMagicNeutralPD"] = (Edge.Pressed, ScriptedNoelInput.Magic),
            ["isMagicU"] = (Edge.Released, ScriptedNoelInput.Magic),
            ["isActionO"] = (Edge.Held, ScriptedNoelInput.Attack | ScriptedNoelInput.Evade | ScriptedNoelInput.Magic),
            ["isActionPD"] = (Edge.Pressed, ScriptedNoelInput.Attack | ScriptedNoelInput.Evade | ScriptedNoelInput.Magic),
        };

        // Neutralized to false.
        private static readonly HashSet<string> Disabled = new HashSet<string>
        {
            "isArrowPushHard", "isBOThroughLift", "isBP",
            "isSubmitO", "isSubmitPD", "isTargettingPD", "isTargettingO", "isTargettingU",
            "isCheckO", "isCheckPD", "isCancelO", "isCancelPD", "isCancelU", "isMenuPD", "isRunO",
            "isMagicLO", "isMagicLPD", "isMagicRO", "isMagicRPD", "isMagicTO", "isMagicTPD", "isMagicBO", "isMagicBPD",
        };

        /// <summary>
        /// Patches every non-static, non-virtual bool method declared on M2MoverPr whose name
        /// appears in Inputs or Disabled, including every overload of that name.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            return AccessTools.GetDeclaredMethods(typeof(M2MoverPr))
                .Where(delegate(MethodInfo method)
                {
                    return method.ReturnType == typeof(bool) && !method.IsStatic && !method.IsVirtual
                        && (Inputs.ContainsKey(method.Name) || Disabled.Contains(method.Name));
                });
        }

        private static bool Prefix(M2MoverPr __instance, MethodBase __originalMethod, ref bool __result)
        {
            ScriptedNoel noel = __instance as ScriptedNoel;
            if (noel == null)
            {
                // Any mover other than ScriptedNoel runs the native input read.
                return true;
            }
            // Starts at false, so names that appear only in Disabled always report false.
            __result = false;
            (Edge edge, ScriptedNoelInput wanted) entry;
            if (Inputs.TryGetValue(__originalMethod.Name, out entry))
            {
                // Selects PressedInput, ReleasedInput or HeldInput according to the edge the query
                // checks.
                ScriptedNoelInput recent = entry.edge == Edge.Pressed ? noel.PressedInput
                    : (entry.edge == Edge.Released ? noel.ReleasedInput : noel.HeldInput);
                // Example: for isActionPD with PressedInput equal to Evade, Evade &
                // (Attack|Evade|Magic) is non-zero, so the result is true.
                __result = (recent & entry.wanted) != 0;
            }
            // For ScriptedNoel the native read is always skipped.
            return false;
        }
    }
}
