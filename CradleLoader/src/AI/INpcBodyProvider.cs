/*
 * A source of NPC bodies. Each provider answers for the definition ids it knows and creates the
 * body, hidden, with its despawn and visibility callbacks and its default behavior and faction;
 * a body offered for reuse may be taken over instead of making a new one. Null means refused.
 */
using m2d;

namespace CradleLoader.AI
{
    internal interface INpcBodyProvider
    {
        bool CanSpawn(string definitionId);
        NpcSpawnResult Create(NpcBodyDefinition definition, M2Mover reuse);
    }

    /// <summary>What is asked for: the id, the namespace (mod) asking, and the declaration's generation.</summary>
    internal sealed class NpcBodyDefinition
    {
        internal NpcBodyDefinition(string id, string @namespace, int generation)
        {
            Id = id;
            Namespace = @namespace;
            Generation = generation;
        }

        internal string Id { get; }
        internal string Namespace { get; }
        /// <summary>The CnpcRegistry generation for a custom NPC's id; 0 for the loader's own ids.</summary>
        internal int Generation { get; }
    }
}
