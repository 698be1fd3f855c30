/*
 * Leaf node that casts a spell through the actor. Without waitFinish it succeeds on the casting
 * tick. With waitFinish it holds the MagicItem and stays Running until the item is killed or
 * reused.
 */
namespace CradleLoader.AI;

internal sealed class CastMagicNode : BehaviorNode
{
    private readonly string magicId;
    private readonly bool waitFinish;
    private nel.MagicItem item;
    /// <summary>
    /// The id captured at cast time, compared on later ticks with the pooled item's current id.
    /// </summary>
    private int itemId;

    internal CastMagicNode(string id, string magicId, bool waitFinish) : base(id)
    {
        this.magicId = magicId;
        this.waitFinish = waitFinish;
    }

    internal override NodeStatus OnTick(BehaviorContext context)
    {
        if (item == null)
        {
            var created = context.Actor.CastMagicItem(magicId);
            // When no spell is created, the node fails at once and holds nothing.
            if (created == null) { return NodeStatus.Failure; }
            if (!waitFinish) { return NodeStatus.Success; }
            item = created;
            itemId = created.id;
            return NodeStatus.Running;
        }
        // MagicItem objects are pooled and quickly reused, so a changed id means the cast has ended.
        if (item.id == itemId && !item.killed) { return NodeStatus.Running; }
        item = null;
        return NodeStatus.Success;
    }
    /// <summary>
    /// Abort only forgets the item; the spell itself is not stopped here.
    /// </summary>
    internal override void Abort(BehaviorContext context, AbortReason reason) => item = null;
}
