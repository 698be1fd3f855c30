/* Stand-in for the game's LabeledInputField focus timer: focus_exist_t counts frames, and the game
 * lowers it by one every frame until it reaches 0, so a field that let go of the keyboard stops
 * counting as focused a few frames later. */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace XX
{
    public partial class LabeledInputField
    {
#pragma warning disable CA2255 // the stand-in game counts the timer down on its own frame
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void HookFocusTimer() => EngineLoop.GuiPass += () => focus_exist_t = Mathf.Max(0f, focus_exist_t - 1f);
    }
}
