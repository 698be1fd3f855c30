/*
 * The animator a ScriptedNoel draws with: the heroine's own animator over its render-ticket core
 * and pose container, created for the scripted body instead of for the player.
 */
using m2d;
using nel;

namespace CradleLoader.AI
{
    internal sealed class NpcAnimator : PrAnimator
    {
        internal NpcAnimator(ScriptedNoel noel, M2PxlAnimatorRT animator, PrPoseContainer poses)
            : base(noel, animator, poses)
        {
        }
    }
}
