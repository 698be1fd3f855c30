/*
 * Leaf node that stays Running until a duration has passed since its first tick, then succeeds.
 * The duration is re-evaluated from the context on every tick.
 */
namespace CradleLoader.AI;

internal sealed class WaitNode : BehaviorNode
{
    private readonly System.Func<BehaviorContext, double> seconds;
    /// <summary>
    /// -1 means no wait is in progress. Completing and Abort both reset it.
    /// </summary>
    private double started = -1;

    internal WaitNode(string id, System.Func<BehaviorContext, double> seconds) : base(id)
    { this.seconds = seconds; }

    internal override NodeStatus OnTick(BehaviorContext context)
    {
        if (started < 0) { started = context.Time; }
        // The duration is read again every tick, so a changing value stretches or shortens a wait
        // already under way. For example, started 10 with duration 2 gives Running at Time 11.5
        // and Success at Time 12.
        double duration = System.Math.Max(0.0, seconds(context));
        if (context.Time - started < duration) { return NodeStatus.Running; }
        started = -1;
        return NodeStatus.Success;
    }
    internal override void Abort(BehaviorContext context, AbortReason reason) => started = -1;
}
