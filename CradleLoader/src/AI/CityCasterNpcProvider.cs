/*
 * Spawns a city caster for either of two definition ids and ignores any body offered for reuse.
 * The caster is placed 1800 to the right of pr's x, or at x 1800 when pr is null, and starts
 * hidden.
 */
using m2d;
using XX;
using nel;

namespace CradleLoader.AI
{
    internal sealed class CityCasterNpcProvider : INpcBodyProvider
    {
        public bool CanSpawn(string definitionId)
        {
            return definitionId == "citycaster.default" || definitionId == "citycaster.td";
        }

        public NpcSpawnResult Create(NpcBodyDefinition definition, M2Mover reuse)
        {
            var pr = M2DBase.Instance?.curMap?.pr;
            var mover = new M2CityCaster(pr != null ? pr.x + 1800f : 1800f, -150f);
            NpcBodyVisibility.Set(mover, false);
            // Despawn calls the caster's own destruct. Visibility goes through renderer toggling.
            return new NpcSpawnResult(mover, mover.destruct, visible => NpcBodyVisibility.Set(mover, visible),
                "cl-cnpc-caster", CradleLoader.Logging.Defaults.FactionNid);
        }
    }
}
