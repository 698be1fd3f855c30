/*
 * Leaf node that wraps a callback: each tick returns whatever status the function computes from
 * the context.
 */
namespace CradleLoader.AI;

internal sealed class DelegateNode : BehaviorNode
{
    private readonly System.Func<BehaviorContext, NodeStatus> tick;

    internal DelegateNode(string id, System.Func<BehaviorContext, NodeStatus> tick) : base(id)
    { this.tick = tick; }

    internal override NodeStatus OnTick(BehaviorContext context) => tick(context);
}
