/*
 * Runs one child picked at random in proportion to its weight, and keeps ticking that same child
 * until it stops returning Running. The constructor turns the weights into running totals once.
 * Each new pick draws a number below the total and takes the first child whose running total is
 * above it. A finished child or an Abort clears the choice, so the next tick picks again.
 */
namespace CradleLoader.AI;

internal sealed class WeightedSelectorNode : CompositeNode
{
    /// <summary>
    /// Running totals of the clamped weights. For example, weights 1, 0, 3 give 1, 1, 4. A zero
    /// weight adds an empty interval, so that child can never be picked.
    /// </summary>
    private readonly double[] cumulative;
    private readonly double total;
    /// <summary>
    /// -1 means no child is chosen yet. Otherwise it holds the index of the child that is still
    /// Running.
    /// </summary>
    private int selected = -1;

    internal WeightedSelectorNode(string id, System.Collections.Generic.IReadOnlyList<BehaviorNode> children,
        double[] weights) : base(id, children)
    {
        cumulative = new double[children.Count];
        double sum = 0;
        for (int i = 0; i < cumulative.Length; i++)
        {
            // A null weights array gives every child weight 1. Negative weights count as 0.
            sum += weights == null ? 1.0 : System.Math.Max(0.0, weights[i]);
            cumulative[i] = sum;
        }
        total = sum;
    }
    internal override NodeStatus OnTick(BehaviorContext context)
    {
        if (Children.Count == 0) { return NodeStatus.Failure; }
        if (selected < 0) { selected = Pick(context); }
        if (selected < 0) { return NodeStatus.Failure; }
        var status = Children[selected].Tick(context);
        if (status != NodeStatus.Running) { selected = -1; }
        return status;
    }
    internal override void Abort(BehaviorContext context, AbortReason reason)
    {
        base.Abort(context, reason);
        selected = -1;
    }

    private int Pick(BehaviorContext context)
    {
        // When all weights are zero there is nothing to pick, and OnTick fails.
        if (total <= 0) { return -1; }
        double ticket = context.Random.NextDouble() * total;
        for (int i = 0; i < cumulative.Length; i++)
        {
            // Strict less-than matters here. With totals 1, 1, 4, a ticket of 0.5 picks child 0
            // and a ticket of 2.7 picks child 2. Child 1 is never reached, because any ticket
            // below 1 stops at child 0.
            if (ticket < cumulative[i]) { return i; }
        }
        return -1;
    }
}
