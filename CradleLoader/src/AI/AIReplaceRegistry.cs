/*
 * Holds the active replace rules and decides which rule owns each mover. Register adds a rule with
 * a rising sequence number. Consider picks the matching rule with the highest priority, newest on
 * ties, and moves the mover's actor to that rule's behavior. Remove releases a rule's movers and
 * then reconsiders them against the remaining rules. Movers whose actor was attached without a
 * rule are never taken over. Appearance hooks and ApplyToExisting feed movers into Consider.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using m2d;
using nel;
using UnityEngine;

namespace CradleLoader.AI
{
    /// <summary>Active replace rules and the synchronization between movers and Behavior actors.</summary>
    internal static class AIReplaceRegistry
    {
        private static readonly List<AIReplaceRule> Active = new List<AIReplaceRule>();
        /// <summary>
        /// Keys are the comma-joined sequence numbers of a matching set, so each combination of
        /// rules is warned about once.
        /// </summary>
        private static readonly HashSet<string> WarnedConflicts = new HashSet<string>(StringComparer.Ordinal);
        private static long nextSequence;

        /// <summary>
        /// Returns a copy, so callers cannot change the active list and can enumerate it while
        /// rules are added or removed.
        /// </summary>
        internal static IReadOnlyList<AIReplaceRule> Rules => Active.ToArray();

        internal static string OwnerOf(Assembly caller)
        {
            return CradleLoader.Loader.ModulesAPI.ModNameOf(caller) ?? caller.GetName().Name;
        }

        internal static AIReplaceRule Register(string kind, string target, string behaviorId, string owner,
            AIReplaceOptions options, Func<M2Mover, bool> matches)
        {
            // An unknown behavior id only logs a warning and the rule is still registered; a
            // failed attach is reported later by Takeover.
            if (string.IsNullOrWhiteSpace(behaviorId))
                throw new ArgumentException("Behavior id cannot be empty.", nameof(behaviorId));
            options = options ?? new AIReplaceOptions();
            if (!BehaviorRepository.Contains(behaviorId))
                Plugin.Logger.LogWarning($"[CradleLoader.AI] Replace rule for {target} (owner {owner}): behavior '{behaviorId}' is not loaded.");
            // Parameters are copied with an ordinal comparer, so later changes to the caller's
            // dictionary do not reach the rule.
            Dictionary<string, object> parameters = options.Parameters == null
                ? null
                : new Dictionary<string, object>(options.Parameters, StringComparer.Ordinal);
            // Sequence numbers start at 1 and only grow, so a later registration wins ties of
            // equal priority.
            AIReplaceRule rule = new AIReplaceRule(kind, target, behaviorId, owner, options.Priority,
                ++nextSequence, matches, parameters);
            Active.Add(rule);
            if (options.ApplyToExisting)
                ApplyToExisting(rule);
            return rule;
        }

        internal static void Remove(AIReplaceRule rule)
        {
            // Removing a rule a second time is a no-op.
            if (rule.IsDisposed)
                return;
            Active.Remove(rule);
            rule.MarkDisposed();
            // Actors of the removed rule return to the default; remaining rules get a new chance as well.
            List<M2Mover> movers = AIActorRegistry.MoversOf(rule);
            // Every mover is released before any is reconsidered, so a mover never sees the
            // removed rule as its current owner while another rule takes over.
            foreach (M2Mover mover in movers)
            {
                AIActor actor = AIActorRegistry.Find(mover);
                if (actor != null)
                    Release(mover, actor);
            }
            foreach (M2Mover mover in movers)
            {
                if (!mover.destructed)
                    Consider(mover);
            }
        }

        internal static void Consider(M2Mover mover)
        {
            if (Active.Count == 0 || mover == null || mover.destructed)
                return;
            AIActor current = AIActorRegistry.Find(mover);
            // An actor without a ReplaceRule was attached by other means and is left alone.
            if (current != null && current.ReplaceRule == null)
                return;
            AIReplaceRule best = Pick(mover);
            if (best == null)
                return;
            if (current != null)
            {
                // The same winning rule means nothing changes, so the behavior is not detached and
                // reattached.
                if (ReferenceEquals(current.ReplaceRule, best))
                    return;
                Release(mover, current);
            }
            Takeover(mover, best);
        }

        private static void Takeover(M2Mover mover, AIReplaceRule rule)
        {
            // M2EventItem movers are attached as NPCs and all others as attackables; if no actor
            // results, the mover is left unchanged.
            AIActor actor = mover is M2EventItem npcMover
                ? AIActorRegistry.AttachNpc(npcMover)
                : AIActorRegistry.Attach(mover as M2Attackable);
            if (actor == null)
                return;
            // On failure the actor is detached again, so the mover is not left holding an actor
            // with no behavior.
            if (!actor.AttachBehavior(rule.BehaviorId, rule.Parameters))
            {
                CLAPI.Errors.Report(new InvalidOperationException(
                    $"Replace rule '{rule.Target}' (owner {rule.Owner}): behavior '{rule.BehaviorId}' could not be attached."),
                    "CradleLoader.AI replace");
                AIActorRegistry.Detach(mover);
                return;
            }
            actor.ReplaceRule = rule;
            rule.CountMatch();
        }

        private static void Release(M2Mover mover, AIActor actor)
        {
            if (actor.IsValid)
                actor.DetachBehavior();
            AIActorRegistry.Detach(mover);
        }

        private static AIReplaceRule Pick(M2Mover mover)
        {
            AIReplaceRule winner = null;
            List<AIReplaceRule> matched = new List<AIReplaceRule>();
            foreach (AIReplaceRule rule in Active)
            {
                if (!Matches(rule, mover))
                    continue;
                matched.Add(rule);
                // Example: priority 5 with sequence 1, priority 5 with sequence 3 and priority 2
                // with sequence 4 all match, and sequence 3 wins.
                if (winner == null || rule.Priority > winner.Priority
                    || (rule.Priority == winner.Priority && rule.Sequence > winner.Sequence))
                    winner = rule;
            }
            if (matched.Count > 1)
                WarnConflict(mover, matched, winner);
            return winner;
        }

        private static bool Matches(AIReplaceRule rule, M2Mover mover)
        {
            // A throwing predicate is reported and counted as no match, so it cannot stop other
            // rules from being picked.
            try
            {
                return rule.Matches(mover);
            }
            catch (Exception e)
            {
                CLAPI.Errors.Report(e, $"CradleLoader.AI replace predicate (owner {rule.Owner})");
                return false;
            }
        }

        private static void WarnConflict(M2Mover mover, List<AIReplaceRule> matched, AIReplaceRule winner)
        {
            List<string> ids = new List<string>();
            foreach (AIReplaceRule rule in matched)
                ids.Add(rule.Sequence.ToString());
            // Example: rules with sequences 2 and 5 give the key "2,5", which is logged only the
            // first time.
            if (!WarnedConflicts.Add(string.Join(",", ids)))
                return;
            List<string> summary = new List<string>();
            foreach (AIReplaceRule rule in matched)
                summary.Add($"{rule.Owner} (priority {rule.Priority})");
            Plugin.Logger.LogWarning($"[CradleLoader.AI] Several replace rules match '{mover.key}': " +
                $"{string.Join(", ", summary)}. Using {winner.Owner} '{winner.Target}'.");
        }

        private static void ApplyToExisting(AIReplaceRule rule)
        {
            Map2d map = CLAPI.Game.World.CurrentMap;
            // Only the current map is scanned, and only while it is open.
            if (map == null || map.closed)
                return;
            M2Mover[] movers = map.getVectorMover();
            if (movers == null)
                return;
            foreach (M2Mover mover in movers)
            {
                if (mover == null || mover.destructed)
                    continue;
                // Consider chooses among all active rules, so the new rule takes a mover only if
                // it wins there.
                if (Matches(rule, mover))
                    Consider(mover);
            }
        }

        // Hook entries for newly appearing enemies and NPCs.
        internal static void OnEnemyAppear(NelEnemy enemy)
            => Consider(enemy);

        internal static void OnNpcAppear(M2EventItem item)
            => Consider(item);
    }
}
