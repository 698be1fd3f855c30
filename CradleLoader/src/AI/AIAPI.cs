/*
 * The public entry to the AI, handed out as CLAPI.AI: allies, factions, NPC bodies, and the
 * replace rules that give matching enemies and NPCs a behavior. Rules are owned by the calling
 * mod. A rule with no predicate matches movers whose key equals its target.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using CradleLoader.AI.Actors;
using CradleLoader.AI.Npc;
using m2d;
using nel;
using UnityEngine;

namespace CradleLoader.AI
{
    public sealed class AIAPI
    {
        internal AIAPI() { }

        public AlliesAPI Allies { get; } = new AlliesAPI();

        public FactionsAPI Factions { get; } = new FactionsAPI();

        public NpcsAPI Npcs { get; } = new NpcsAPI();

        /// <summary>Gives matching enemies the behavior while the returned rule is not disposed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AIReplaceRule ReplaceEnemy(string target, string behaviorId, Func<NelEnemy, bool> matches = null,
            AIReplaceOptions options = null) =>
            AIReplaceRegistry.Register("enemy", target, behaviorId, AIReplaceRegistry.OwnerOf(Assembly.GetCallingAssembly()),
                options, mover => mover is NelEnemy enemy && (matches != null ? matches(enemy) : enemy.key == target));

        /// <summary>Gives matching event NPCs the behavior while the returned rule is not disposed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AIReplaceRule ReplaceNpc(string target, string behaviorId, Func<M2EventItem, bool> matches = null,
            AIReplaceOptions options = null) =>
            AIReplaceRegistry.Register("npc", target, behaviorId, AIReplaceRegistry.OwnerOf(Assembly.GetCallingAssembly()),
                options, mover => mover is M2EventItem item && (matches != null ? matches(item) : item.key == target));
    }

    /// <summary>
    /// Factions: "player", "enemy" and "neutral" are built in, player and enemy hostile to each
    /// other. Only hostile factions hit and target each other.
    /// </summary>
    public sealed class FactionsAPI
    {
        internal FactionsAPI() { }

        /// <summary>Ids are 1-64 characters of a-z, 0-9, '_' or '.'.</summary>
        public void Define(string id) => AiFactions.Define(id);

        public bool IsDefined(string id) => AiFactions.IsDefined(id);

        public void SetRelation(string a, string b, AIFactionRelation relation) => AiFactions.SetRelation(a, b, relation);

        public AIFactionRelation RelationOf(string a, string b) => AiFactions.RelationOf(a, b);

        public string Of(M2Mover mover) => AiFactions.Of(mover);

        /// <summary>Null gives the mover back its own side.</summary>
        public void SetFaction(M2Mover mover, string faction) => AiFactions.SetFaction(mover, faction);

        public void SetTint(M2Mover mover, Color? tint) => AiFactions.SetTint(mover, tint);

        public void SetAura(M2Mover mover, Color? aura) => AiFactions.SetAura(mover, aura);

        public bool IsHostile(M2Mover from, M2Mover to) => AiFactions.IsHostile(from, to);
    }
}
