/*
 * Ends the NPC scenario when its map closes: the facts frozen by fresh NPC bodies are cleared, so
 * the next map may spawn its run actors afresh.
 */
using CradleLoader.AI;
using CradleLoader.AI.Registration;

namespace CradleLoader.Handlers
{
    internal static class NpcScenarioHandler
    {
        internal static void MapClosed()
        {
            NpcScenarioFactRegistry.Clear();
            CustomNpcProvider.Owned.Clear();
        }
    }
}
