/*
 * The ScriptedNoel that the NPC providers spawn for "noel.scripted" and "shadow.noel": a second
 * heroine body placed at the given map point, which scripts and behaviors drive.
 */
namespace CradleLoader.AI
{
    internal sealed class ShadowNoel : ScriptedNoel
    {
        internal ShadowNoel(float x, float y)
        {
            setTo(x, y);
        }
    }
}
