/*
 * Keeps one AIActor per controlled mover, keyed by reference. Attach and AttachNpc return the
 * mover's existing actor or make one over the matching body; NPC bodies from the providers are
 * added through Add. Find answers only for valid actors and drops the rest. StepHost steps a
 * mover's actor in the AI pass, and Controls tells the native AI suppressors whether a running
 * behavior drives the mover. Initialize releases the actors of a map when it closes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using m2d;
using nel;

namespace CradleLoader.AI
{
    internal static class AIActorRegistry
    {
        private sealed class MoverComparer : IEqualityComparer<M2Mover>
        {
            public bool Equals(M2Mover x, M2Mover y) => ReferenceEquals(x, y);
            public int GetHashCode(M2Mover obj) => RuntimeHelpers.GetHashCode(obj);
        }

        private static readonly Dictionary<M2Mover, AIActor> actors = new Dictionary<M2Mover, AIActor>(new MoverComparer());
        private static bool initialized;

        internal static void Initialize()
        {
            if (initialized) return;
            initialized = true;
            CLAPI.Game.Callbacks.MapClosed += (sender, data) =>
            {
                foreach (var pair in actors.Where(x => x.Value.Body.Map == data.Map || x.Key.destructed).ToList())
                    Remove(pair.Key);
                CradleLoader.Handlers.NpcScenarioHandler.MapClosed();
            };
        }

        /// <summary>The mover's actor while it is valid; an invalid one is released here.</summary>
        internal static AIActor Find(M2Mover mover)
        {
            if (mover == null || !actors.TryGetValue(mover, out var actor)) return null;
            if (actor.IsValid) return actor;
            Remove(mover);
            return null;
        }

        internal static AIActor Attach(M2Attackable character)
        {
            if (character == null || character.destructed) return null;
            return Find(character) ?? Add(new AIActor(new AttackableBody(character, character.Mp),
                character is NelEnemy ? "enemy" : "attackable", "attached"));
        }

        internal static AINpc AttachNpc(M2EventItem item)
        {
            if (item == null || item.destructed) return null;
            if (Find(item) is AIActor existing) return existing as AINpc;
            return Add(new AINpc(new EventItemBody(item, item.Mp), "event", "attached", null));
        }

        internal static T Add<T>(T actor) where T : AIActor
        {
            actors[actor.Body.Mover] = actor;
            return actor;
        }

        internal static void Detach(M2Mover mover)
        {
            if (mover != null && actors.ContainsKey(mover)) Remove(mover);
        }

        private static void Remove(M2Mover mover)
        {
            var actor = actors[mover];
            actors.Remove(mover);
            actor.Release();
        }

        internal static List<M2Mover> MoversOf(AIReplaceRule rule) =>
            actors.Where(x => ReferenceEquals(x.Value.ReplaceRule, rule)).Select(x => x.Key).ToList();

        /// <summary>Gives every actor running the behavior its newly loaded version.</summary>
        internal static void ReloadBehavior(string behaviorId)
        {
            foreach (var actor in actors.Values.ToList())
                actor.ReloadBehavior(behaviorId);
        }

        internal static void StepHost(M2Mover mover, long pass) => Find(mover)?.Step(pass);

        internal static bool Controls(M2Mover mover) => Find(mover)?.IsBehaviorEnabled ?? false;

        /// <summary>The valid actors on a map; none for a null map.</summary>
        internal static List<AIActor> GetActors(Map2d map) =>
            map == null ? new List<AIActor>() : actors.Values.Where(x => x.IsValid && x.Body.Mover.Mp == map).ToList();
    }
}
