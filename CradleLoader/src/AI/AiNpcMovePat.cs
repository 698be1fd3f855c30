/*
 * A move pattern for AI-driven event items that uses absolute walking and whose run step does
 * nothing and always returns false.
 */
namespace CradleLoader.AI;

internal sealed class AiNpcMovePat : m2d.M2MovePat
{
    // Never MYSELF: native abs semantics store negative MYSELF amounts but re-negate speed in update_abs,
    // causing an "action cancel" jitter on Speed=0 / Speed=-1 patterns.
    internal AiNpcMovePat(m2d.M2EventItem mv) : base(mv, m2d.M2EventItem.MOV_PAT.WALK_ABS) { }
    public override bool run(float fcnt) => false;
}
