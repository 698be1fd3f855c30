/*
 * The sample mod's custom NPCs: a [CnpcAutoRegistration] class declaring one NPC that runs the
 * mod's embedded behaviour (Ai/sample.guard.cai) in a faction of its own, and one under an id the
 * loader keeps for itself.
 */
using System;
using System.Reflection;
using CradleLoader.AI.Registration;
using CradleLoader.Res.Pxls;

namespace SampleMod
{
    [CnpcAutoRegistration]
    public class SampleNpcs : ICnpcRegistrar
    {
        public void Register(CnpcRegistrationContext context)
        {
            context.Register(new CnpcDefinition("sample.golem") { MaxHp = 40, DefaultBehavior = "sample.guard", Faction = "neutral" }, Golem);
            context.Register(new CnpcDefinition("shadow.noel"), Golem);
        }

        // The loader hands mods no way to make a character handle yet, so the sample makes its own.
        private static PxlsCharacterHandle Golem() =>
            (PxlsCharacterHandle)Activator.CreateInstance(typeof(PxlsCharacterHandle), BindingFlags.Instance | BindingFlags.NonPublic,
                null, new object[] { new ResourceId("sample", "chars/golem.pxls") }, null);
    }
}
