/*
 * The facts an NPC spawn fixes for the running scenario, and the live singletons. A fact key names
 * what is fixed, such as which body runs a given actor id. A RegistrationState either owns a set of
 * frozen keys or is the token of one freeze made in such a set; a key frozen once stays frozen
 * until its token is rolled back or the scenario ends with the map (NpcScenarioHandler). So each
 * run actor is spawned fresh once per scenario, and later spawns must reuse its body.
 */
using System.Collections.Generic;
using m2d;

namespace CradleLoader.AI.Registration
{
    internal enum NpcBodyKind
    {
        NonPlayer
    }

    internal readonly record struct NpcFactKey(string Value)
    {
        /// <summary>The fact of which body runs the actor with this id.</summary>
        internal static NpcFactKey RunActor(string id) => new NpcFactKey("run-actor:" + id);
    }

    internal sealed class RegistrationState
    {
        private readonly HashSet<NpcFactKey> frozen;
        private readonly RegistrationState owner;
        private readonly NpcFactKey key;

        internal RegistrationState()
        {
            frozen = new HashSet<NpcFactKey>();
        }

        private RegistrationState(RegistrationState owner, NpcFactKey key)
        {
            this.owner = owner;
            this.key = key;
        }

        /// <summary>False when the key is blank or already frozen here; a token's own set is its owner's.</summary>
        internal bool TryFreeze(NpcFactKey key, out RegistrationState state)
        {
            state = null;
            if (owner != null) return owner.TryFreeze(key, out state);
            if (string.IsNullOrEmpty(key.Value) || !frozen.Add(key)) return false;
            state = new RegistrationState(this, key);
            return true;
        }

        /// <summary>Unfreezes the key of a token made by this set; false for any other state.</summary>
        internal bool TryRollback(RegistrationState state) =>
            owner == null && state != null && state.owner == this && frozen.Remove(state.key);

        internal void Clear() => frozen?.Clear();
    }

    internal static class NpcScenarioFactRegistry
    {
        private static readonly RegistrationState Facts = new RegistrationState();

        internal static NpcFactKey RunActor(string id) => NpcFactKey.RunActor(id);

        internal static bool TryFreezeBody(NpcFactKey key, out RegistrationState state) => Facts.TryFreeze(key, out state);

        internal static void RollbackBody(RegistrationState state) => Facts.TryRollback(state);

        internal static void Clear() => Facts.Clear();
    }

    /// <summary>Bodies that may exist once per id at a time, with the state they were registered under.</summary>
    internal static class LiveNpcRegistry
    {
        private static readonly Dictionary<string, (M2Mover Body, RegistrationState State)> singletons =
            new Dictionary<string, (M2Mover, RegistrationState)>(System.StringComparer.Ordinal);

        /// <summary>False while another body that is not destructed holds the id.</summary>
        internal static bool ReserveSingleton(string id, M2Mover body, RegistrationState state)
        {
            if (singletons.TryGetValue(id, out var held) && !ReferenceEquals(held.Body, body) && !held.Body.destructed)
                return false;
            singletons[id] = (body, state);
            return true;
        }
    }
}
