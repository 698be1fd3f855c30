/*
 * Unity component whose OnGUI passes each GUI event on to MapDebugPage.Tick.
 */
using UnityEngine;

namespace CradleLoader.Map.Debugging
{
    /// <summary>
    /// Draws the debug page of the current map.
    /// </summary>
    internal sealed class MapDebugOverlay : MonoBehaviour
    {
        private void OnGUI()
        {
            MapDebugPage.Tick();
        }
    }
}
