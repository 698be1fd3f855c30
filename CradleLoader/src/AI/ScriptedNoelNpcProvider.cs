/*
 * Spawns the scripted heroine for "noel.scripted" or "shadow.noel". A fresh spawn first freezes
 * the run-actor fact for the definition id. When LiveNpcRegistry refuses the singleton
 * reservation, the body is destroyed, a fresh spawn's freeze is rolled back and null is returned.
 */
using CradleLoader.AI.Registration;
using m2d;

namespace CradleLoader.AI
{
    internal sealed class ScriptedNoelNpcProvider : INpcBodyProvider
    {
        public bool CanSpawn(string definitionId)
        {
            return definitionId == ScriptedNoel.DefinitionId || definitionId == "shadow.noel";
        }

        public NpcSpawnResult Create(NpcBodyDefinition definition, M2Mover reuse)
        {
            RegistrationState state;
            if (reuse == null)
            {
                if (!NpcScenarioFactRegistry.TryFreezeBody(
                    NpcScenarioFactRegistry.RunActor(definition.Id), out state)) return null;
            }
            else
            {
                state = CustomNpcProvider.Owned;
            }
            // A reuse that is not a ScriptedNoel is ignored, and a new ShadowNoel is created at
            // (-150, -150).
            var noel = reuse as ScriptedNoel ?? new ShadowNoel(-150f, -150f);
            if (!LiveNpcRegistry.ReserveSingleton(definition.Id, noel, state))
            {
                if (reuse == null)
                    NpcScenarioFactRegistry.RollbackBody(state);
                noel.destruct();
                return null;
            }
            NpcBodyVisibility.Set(noel, false);
            // Starts hidden. No default behaviour or faction is given, so both stay null.
            return new NpcSpawnResult(noel, noel.destruct, visible => NpcBodyVisibility.Set(noel, visible));
        }
    }
}
