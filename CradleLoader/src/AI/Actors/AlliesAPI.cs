/*
 * The public face of the ally spawner: an enemy of the game made into an actor of a faction, with
 * the faction's tint and aura and an optional behavior. Its resources must be prepared first.
 */
using m2d;
using UnityEngine;

namespace CradleLoader.AI.Actors
{
    public sealed class AlliesAPI
    {
        internal AlliesAPI() { }

        /// <summary>
        /// Requests the enemy's resources; true once they are loaded. Call it until it returns
        /// true before Spawn. An unknown enemy id throws.
        /// </summary>
        public bool Prepare(string enemyId) => AiAllySpawner.Prepare(enemyId);

        /// <summary>
        /// Spawns the enemy at a map point of the current map (map may only name that map) as an
        /// actor of the faction; null on failure, which is reported.
        /// </summary>
        public AIActor Spawn(string enemyId, Vector2 position, string behaviorId = null,
            string faction = AiFactions.Player, Map2d map = null) =>
            AiAllySpawner.Spawn(enemyId, position, behaviorId, faction, map);
    }
}
