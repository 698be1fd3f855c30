/*
 * What a mod declares for a custom NPC in its [CnpcAutoRegistration] class: the id it is spawned
 * by, its stats, and the behavior and faction its body starts with.
 */
namespace CradleLoader.AI.Registration
{
    /// <summary>A custom NPC declaration.</summary>
    public sealed class CnpcDefinition
    {
        public CnpcDefinition(string id)
        {
            Id = id;
        }

        /// <summary>The id the NPC is spawned by; the loader's own NPC ids are refused.</summary>
        public string Id { get; }

        /// <summary>Must be above 0.</summary>
        public int MaxHp { get; set; } = 100;

        public int MaxMp { get; set; }

        /// <summary>The behavior the body runs once spawned; null runs none.</summary>
        public string DefaultBehavior { get; set; }

        /// <summary>The faction the body belongs to unless one is set on it; null uses neutral.</summary>
        public string Faction { get; set; }
    }

    /// <summary>A class marked [CnpcAutoRegistration] implements this to register its NPCs at start-up.</summary>
    public interface ICnpcRegistrar
    {
        void Register(CnpcRegistrationContext context);
    }
}
