/*
 * Starts the Particles area once from Plugin.Start. The area registers nothing yet, so starting
 * only records that it ran; the CEffect debug tab shows that record. The flag is set first, so a
 * second call does nothing.
 */
namespace CradleLoader.Particles;

/// <summary>
/// Starts the particle effect (CEffect) area once.
/// </summary>
internal static class ParticlesModule
{
    /// <summary>Whether Initialize has run.</summary>
    internal static bool Initialized { get; private set; }

    internal static void Initialize()
    {
        if (Initialized)
            return;
        Initialized = true;
    }
}
