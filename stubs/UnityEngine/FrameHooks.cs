/*
 * Stand-in for Unity's player loop wiring of its modules: hooks the IMGUI passes and the end of
 * the Input System's frame onto the stand-in player loop (EngineLoop.GuiPass) as soon as this
 * assembly loads.
 */
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class FrameHooks
    {
#pragma warning disable CA2255 // a library module initializer is what hooks the loop here
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Hook()
        {
            EngineLoop.GuiPass += GUIUtility.RunFrame;
            EngineLoop.GuiPass += InputSystem.Keyboard.EndCurrentFrame;
        }
    }
}
