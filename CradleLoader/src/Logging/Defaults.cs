/*
 * The faction the loader's own NPC bodies report by default: none of the two sides, so they hit
 * and are targeted by no one until a faction is set on them.
 */
namespace CradleLoader.Logging
{
    internal static class Defaults
    {
        internal const string FactionNid = CradleLoader.AI.AiFactions.Neutral;
    }
}
