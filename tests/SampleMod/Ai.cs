/*
 * The sample mod's custom NPCs: a [CnpcAutoRegistration] class declaring one NPC that runs the
 * mod's embedded behaviour (Ai/sample.guard.cai) in a faction of its own, and one under an id the
 * loader keeps for itself, both with the golem character of the package's Res/.
 */
using CradleLoader;
using CradleLoader.AI.Registration;
using CradleLoader.Res.Pxls;

namespace SampleMod
{
    [CnpcAutoRegistration]
    public class SampleNpcs : ICnpcRegistrar
    {
        public void Register(CnpcRegistrationContext context)
        {
            context.Register(new CnpcDefinition("sample.golem") { MaxHp = 40, DefaultBehavior = "sample.guard" }, Golem);
            context.Register(new CnpcDefinition("shadow.noel"), Golem);
        }

        private static PxlsCharacterHandle golem;

        // One handle for every golem body and the lantern: the package's Res/chars/golem.pxls, its
        // frames in the game's table as sample_<frame>.
        internal static PxlsCharacterHandle Golem() => golem ??= CLAPI.Res.For("sample")
            .Mount(CLAPI.Paths.DefaultResRootOf(typeof(SampleNpcs).Assembly), 0).Pxls("chars/golem.pxls", FrameNamePolicy.Prefixed, "sample_");
    }
}
