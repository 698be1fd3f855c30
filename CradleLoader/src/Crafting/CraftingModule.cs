/*
 * Runs at load to fill the recipe registry, then hooks world start so the "Start" recipes are
 * granted in each new world.
 */
namespace CradleLoader.Crafting;

using CradleLoader.API;
using CradleLoader.Infra;
using nel;

/// <summary>Wires the crafting side: scans the recipe tables, and grants the
/// "Start" recipes on world start.</summary>
internal static class CraftingModule
{
    internal static void Initialize()
    {
        // The scan runs before the handler is attached, so the registry is filled before any world
        // start can read it.
        CraftRegistry.EnsureScanned();
        CLAPI.Game.Callbacks.WorldStarted += OnWorldStarted;
    }

    private static void OnWorldStarted(object sender, WorldStartedEventArgs data)
    {
        // The grant is queued through CallbackRuntime rather than run directly inside the event
        // handler.
        CallbackRuntime.Enqueue(CraftingStore.GrantStartRecipes);
    }
}
