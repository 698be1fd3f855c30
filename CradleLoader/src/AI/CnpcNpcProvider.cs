/*
 * Spawns declared custom characters looked up in CnpcRegistry. The declaration must match the
 * requested generation and be of the NonPlayer kind. A fresh spawn first freezes the declaration's
 * body specification in the scenario fact registry. A body whose build fails is destroyed and null
 * is returned.
 */
using CradleLoader.AI.Registration;
using m2d;

namespace CradleLoader.AI
{
    internal sealed class CnpcNpcProvider : INpcBodyProvider
    {
        public bool CanSpawn(string definitionId)
        {
            return CnpcRegistry.TryGet(definitionId, out _);
        }

        public NpcSpawnResult Create(NpcBodyDefinition definition, M2Mover reuse)
        {
            if (!CnpcRegistry.TryGet(definition.Id, out var entry)) return null;
            // A stale generation or any other kind yields null rather than a body.
            if (entry.Generation != definition.Generation || entry.Kind != NpcBodyKind.NonPlayer) return null;

            RegistrationState state;
            if (reuse == null)
            {
                if (!NpcScenarioFactRegistry.TryFreezeBody(entry.BodySpecification, out state))
                {
                    Plugin.Logger.LogWarning($"[NPC] CNPC {definition.Id} declaration did not freeze.");
                    return null;
                }
            }
            else
            {
                // Reused bodies skip the freeze, so the rollback below applies only to fresh
                // spawns.
                state = CustomNpcProvider.Owned;
            }
            var body = new CLCnpcBody(entry, reuse as CLCnpcBody);
            if (body.BuildFailedPublic)
            {
                if (reuse == null)
                    NpcScenarioFactRegistry.RollbackBody(state);
                body.destruct();
                Plugin.Logger.LogWarning($"[NPC] CNPC {definition.Id} rejected invalid definition data.");
                return null;
            }
            // Bodies start hidden. The result's visibility callback goes through the body's own
            // SetVisible instead of plain renderer toggling.
            NpcBodyVisibility.Set(body, false);
            return new NpcSpawnResult(body, body.destruct, visible => body.SetVisible(visible),
                entry.Declaration.DefaultBehavior, entry.Declaration.Faction ?? AiFactions.Neutral);
        }
    }
}
