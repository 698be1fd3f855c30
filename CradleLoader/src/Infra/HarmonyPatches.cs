/*
 * Applies a mod assembly's Harmony patch classes one class at a time and reports the outcome.
 * Apply walks the types that Types.Of yields for the assembly and has the caller's Harmony
 * instance process each one. It gathers a count and the per-class failures into a
 * HarmonyPatchResult, where each HarmonyPatchFailure pairs a failing type with its exception.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using static CradleLoader.CLAPI;

namespace CradleLoader.Infra
{
    /// <summary>Harmony helpers made available to mods.</summary>
    public static class HarmonyPatches
    {
        /// <summary>
        /// Applies <c>[HarmonyPatch]</c> patch classes found on an assembly.
        /// </summary>
        /// <param name="harmony">Harmony instance owned by the caller.</param>
        /// <param name="assembly">Assembly that contains the patch classes.</param>
        /// <returns>
        /// The number of patch classes Harmony accepted and any per-class failures.
        /// One broken patch class does not abort the remaining classes in the assembly.
        /// </returns>
        public static HarmonyPatchResult Apply(Harmony harmony, Assembly assembly)
        {
            // Both arguments are checked before any type is visited, so a null argument throws
            // without patching anything.
            if (harmony == null) throw new ArgumentNullException(nameof(harmony));
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));

            int applied = 0;
            List<HarmonyPatchFailure> failures = new List<HarmonyPatchFailure>();
            foreach (Type t in Types.Of(assembly))
            {
                // Only a class carrying a Harmony attribute is a patch class; Harmony would run a
                // Prepare method of any other class as a patch hook.
                if (!t.IsDefined(typeof(HarmonyAttribute), false)) continue;
                try
                {
                    // A class counts only when Patch returns a non-null list with at least one
                    // entry; a null or empty result is neither counted nor recorded as a failure,
                    // so AppliedClassCount can be lower than the number of types visited.
                    if (harmony.CreateClassProcessor(t).Patch()?.Count > 0) applied++;
                }
                catch (Exception ex)
                {
                    // Catching per class keeps the loop going: with three classes where the second
                    // throws, the result has at most 2 applied and one failure entry, and patches
                    // already made for the first class stay in place.
                    failures.Add(new HarmonyPatchFailure(t, ex));
                }
            }

            // Failures is exposed through a read-only wrapper, so callers cannot add or remove
            // entries.
            return new HarmonyPatchResult(applied, failures.AsReadOnly());
        }
    }

    /// <summary>Result of applying Harmony patch classes from one assembly.</summary>
    public sealed class HarmonyPatchResult
    {
        internal HarmonyPatchResult(int appliedClassCount,
            IReadOnlyList<HarmonyPatchFailure> failures)
        {
            AppliedClassCount = appliedClassCount;
            Failures = failures;
        }

        /// <summary>Number of patch classes Harmony accepted.</summary>
        public int AppliedClassCount { get; }

        /// <summary>
        /// Per-class failures. Empty when every discovered patch class succeeded.
        /// </summary>
        public IReadOnlyList<HarmonyPatchFailure> Failures { get; }
    }

    /// <summary>An exception thrown while applying one Harmony patch class.</summary>
    public sealed class HarmonyPatchFailure
    {
        internal HarmonyPatchFailure(Type patchClass, Exception exception)
        {
            PatchClass = patchClass;
            Exception = exception;
        }

        /// <summary>Patch class that failed.</summary>
        public Type PatchClass { get; }

        /// <summary>Exception thrown while processing the patch class.</summary>
        public Exception Exception { get; }
    }
}
