/*
 * Keeps two sets of summon points, staged and quiet, which Set and SetQuiet switch on or off;
 * lookups treat a null point as unmarked. MapClosed drops every point whose Mp is the closing map,
 * and End empties both sets.
 */
using System.Collections.Generic;
using m2d;
using nel;
using UnityEngine;

namespace CradleLoader.API
{
    internal static class StagedBattleRuntime
    {
        private static readonly HashSet<M2LpSummon> Staged = new HashSet<M2LpSummon>();
        private static readonly HashSet<M2LpSummon> Quiet = new HashSet<M2LpSummon>();
        internal static bool IsStaged(M2LpSummon point) => point != null && Staged.Contains(point);
        internal static bool IsQuiet(M2LpSummon point) => point != null && Quiet.Contains(point);

        internal static void Set(M2LpSummon point, bool staged) => Mark(Staged, point, staged);
        internal static void SetQuiet(M2LpSummon point, bool quiet) => Mark(Quiet, point, quiet);
        /// <summary>
        /// Add and Remove ignore repeats, so marking a point twice or unmarking an unmarked one
        /// changes nothing.
        /// </summary>
        private static void Mark(HashSet<M2LpSummon> set, M2LpSummon point, bool on)
        { if (on) set.Add(point); else set.Remove(point); }

        internal static void MapClosed(Map2d map)
        {
            Staged.RemoveWhere(point => point == null || point.Mp == map);
            Quiet.RemoveWhere(point => point == null || point.Mp == map);
        }

        internal static void End()
        {
            Staged.Clear();
            Quiet.Clear();
        }
    }
}
