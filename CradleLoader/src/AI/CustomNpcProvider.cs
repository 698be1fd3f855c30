/*
 * Spawns the basic custom body for "custom.basic". A fresh spawn first freezes the run-actor fact
 * for the definition's namespace on the shared Owned state. A failed build destroys the body,
 * rolls that freeze back and returns null.
 */
using CradleLoader.AI.Registration;
using m2d;

namespace CradleLoader.AI
{
    internal sealed partial class CustomNpcProvider : INpcBodyProvider
    {
        public bool CanSpawn(string definitionId)
        {
            return definitionId == "custom.basic";
        }

        public NpcSpawnResult Create(NpcBodyDefinition definition, M2Mover reuse)
        {
            RegistrationState state;
            if (reuse == null)
            {
                if (!Owned.TryFreeze(NpcFactKey.RunActor(definition.Namespace), out state)) return null;
            }
            else
            {
                state = Owned;
            }
            var body = new CLNpcBody(reuse as CLNpcBody);
            if (body.BuildFailedPublic)
            {
                if (reuse == null) Owned.TryRollback(state);
                body.destruct();
                return null;
            }
            NpcBodyVisibility.Set(body, false);
            // Starts hidden and reports "cl-cnpc-mortal" with the logging faction nid as its
            // defaults.
            return new NpcSpawnResult(body, body.destruct, visible => NpcBodyVisibility.Set(body, visible),
                "cl-cnpc-mortal", CradleLoader.Logging.Defaults.FactionNid);
        }
    }
}
