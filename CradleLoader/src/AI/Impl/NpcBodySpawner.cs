/*
 * Spawns NPC bodies through the first provider that knows the id, puts the body on the current
 * map when the provider did not, and registers it as an AINpc that runs the provider's default
 * behavior. A behavior that cannot be attached is logged and the body stays without one.
 */
using System;
using System.Linq;

namespace CradleLoader.AI.Impl
{
    internal static class NpcBodySpawner
    {
        private static readonly INpcBodyProvider[] Providers =
        {
            new CityCasterNpcProvider(),
            new CustomNpcProvider(),
            new ScriptedNoelNpcProvider(),
            new CnpcNpcProvider(),
        };

        internal static bool CanSpawn(string id) => id != null && Providers.Any(x => x.CanSpawn(id));

        /// <summary>Null when the provider refused; an unknown id or a missing map throws.</summary>
        internal static AINpc Spawn(string id, string owner)
        {
            var provider = id == null ? null : Providers.FirstOrDefault(x => x.CanSpawn(id));
            if (provider == null)
                throw new ArgumentException("No NPC body is known by the id '" + id + "'.", nameof(id));
            var map = CLAPI.Game.World.CurrentMap;
            if (map == null || map.closed)
                throw new InvalidOperationException("NPC bodies can only be spawned on an open map.");

            int generation = CnpcRegistry.TryGet(id, out var entry) ? entry.Generation : 0;
            var result = provider.Create(new NpcBodyDefinition(id, owner, generation), null);
            if (result == null)
                return null;
            var character = result.Character;
            if (character.Mp == null)
                map.assignMover(character);
            var npc = AIActorRegistry.Add(new AINpc(new AttackableBody(character, character.Mp), "npc", id,
                result.DefaultFaction, result.Despawn, result.SetVisible));
            if (result.DefaultBehavior != null && !npc.AttachBehavior(result.DefaultBehavior, null))
                Plugin.Logger.LogWarning($"[NPC] {id}: default behavior '{result.DefaultBehavior}' could not be attached.");
            return npc;
        }
    }
}
