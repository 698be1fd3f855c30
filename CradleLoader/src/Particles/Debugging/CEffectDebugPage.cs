/*
 * The CEffect tab of the debug window: shows whether the Particles module has started. It holds no
 * effects, so the tab has nothing else to list.
 */
using CradleLoader.DevConsole;
using UnityEngine;

namespace CradleLoader.Particles.Debugging
{
    /// <summary>The debug window's page for particle effects.</summary>
    internal static class CEffectDebugPage
    {
        internal sealed class Tab : IDebugTab
        {
            public string Title
                => "CEffect";

            public bool Available
                => true;

            public void Shown()
            {
            }

            public void Hidden()
            {
            }

            public void Draw()
            {
                GUILayout.Label(ParticlesModule.Initialized
                    ? "Particles module: started"
                    : "Particles module: not started");
            }
        }
    }
}
