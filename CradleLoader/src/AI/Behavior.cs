/*
 * Runs a behavior tree for one actor. BehaviorRuntime builds the root node from a compiled
 * behavior, advances a shared BehaviorContext clock and tick counter, and ticks the root once per
 * call. Composites and decorators keep their own progress between ticks, so a Running child
 * resumes where it left off on the next tick. Abort passes down the tree to clear that progress.
 * Runtime and context share one parameter dictionary, so a change made through TrySetParameter
 * reaches the nodes on their next tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CradleLoader.AI;

/// <summary>
/// Owns one tree instance and its context for a single actor. Callers tick it each frame and may
/// abort it or edit parameters between ticks.
/// </summary>
internal sealed class BehaviorRuntime(CompiledBehavior behavior, AIActor actor,
    Dictionary<string, object?> parameters, Dictionary<string, string> parameterTypes,
    Dictionary<string, object?> defaults)
{
    private readonly BehaviorNode root = behavior.CreateRoot(false);
    /// <summary>
    /// The seed combines the behavior id with the actor key, or with an empty string when the key
    /// is null, so each behavior/actor pair draws its own random stream.
    /// </summary>
    private readonly BehaviorContext context = new(actor, parameters,
        HashCode.Combine(behavior.Id, actor.Key ?? string.Empty));

    internal string BehaviorId { get; } = behavior.Id;
    internal Dictionary<string, object?> Parameters { get; } = parameters;
    internal BehaviorNode Root => root;
    internal long TickIndex => context.TickIndex;

    internal NodeStatus Tick(float deltaTime)
    {
        // Negative deltas are clamped to zero so the clock never runs backwards, which the timed
        // and cooldown nodes rely on. The counter is raised before the root runs, so every node
        // records this tick's index.
        context.Time += Math.Max(0f, deltaTime);
        context.TickIndex++;
        return root.Tick(context);
    }

    internal void Abort(AbortReason reason) => root.Abort(context, reason);

    /// <summary>
    /// Accepts only keys declared in the type table, with a value that BehaviorValues.Matches
    /// approves. A blank key or a rejected value returns false and leaves the dictionary unchanged.
    /// </summary>
    internal bool TrySetParameter<T>(string key, T value)
    {
        if (string.IsNullOrWhiteSpace(key) || !parameterTypes.TryGetValue(key, out var type)
            || !BehaviorValues.Matches(type, value))
            return false;
        Parameters[key] = value;
        return true;
    }

    /// <summary>
    /// Returns false when the key is absent. Otherwise it restores a non-null default or removes
    /// the key, so a key that has a default stays present.
    /// </summary>
    internal bool TryRemoveParameter(string key)
    {
        if (!Parameters.ContainsKey(key)) return false;
        if (defaults.TryGetValue(key, out var value) && value != null) Parameters[key] = value;
        else Parameters.Remove(key);
        return true;
    }
}

internal sealed class BehaviorContext(AIActor actor, Dictionary<string, object?> parameters,
    int seed)
{
    internal AIActor Actor { get; } = actor;
    internal Dictionary<string, object?> Parameters { get; } = parameters;
    internal Random Random { get; } = new(seed);
    internal double Time { get; set; }
    internal long TickIndex { get; set; }
}

internal static class BehaviorGeometry
{
    internal static bool WithinRange(AIActor actor, m2d.M2Attackable target, double range)
    {
        double dx = target.x - actor.X;
        double dy = target.y - actor.Y;
        // Compares squared distance with squared range to avoid a square root, and the edge counts
        // as inside. Example: dx 3 and dy 4 with range 5 gives 25 <= 25, so true.
        return dx * dx + dy * dy <= range * range;
    }
}

internal abstract class BehaviorNode(string id)
{
    internal string Id { get; } = id;
    internal string TypeName { get; set; } = string.Empty;
    internal NodeStatus? LastStatus { get; private set; }
    internal long LastTickIndex { get; private set; } = -1;
    internal virtual IReadOnlyList<BehaviorNode> DebugChildren => Array.Empty<BehaviorNode>();

    /// <summary>
    /// Callers go through Tick rather than OnTick so that the debug fields are recorded.
    /// LastTickIndex stays -1 until the node's first tick.
    /// </summary>
    internal NodeStatus Tick(BehaviorContext context)
    {
        var status = OnTick(context);
        LastStatus = status;
        LastTickIndex = context.TickIndex;
        return status;
    }
    internal abstract NodeStatus OnTick(BehaviorContext context);
    internal virtual void Abort(BehaviorContext context, AbortReason reason) { }
}

internal abstract class CompositeNode(string id, IReadOnlyList<BehaviorNode> children)
    : BehaviorNode(id)
{
    protected IReadOnlyList<BehaviorNode> Children { get; } = children;
    internal override IReadOnlyList<BehaviorNode> DebugChildren => Children;
    internal override void Abort(BehaviorContext context, AbortReason reason)
    {
        foreach (var child in Children) child.Abort(context, reason);
    }
}

internal sealed class SequenceNode(string id, IReadOnlyList<BehaviorNode> children)
    : CompositeNode(id, children)
{
    /// <summary>
    /// index survives between ticks, so a Running child is resumed without ticking again the
    /// children that already succeeded.
    /// </summary>
    private int index;
    internal override NodeStatus OnTick(BehaviorContext context)
    {
        // The first Failure resets the sequence and fails it. All children succeeding, or having
        // no children at all, gives Success.
        while (index < Children.Count)
        {
            var status = Children[index].Tick(context);
            if (status == NodeStatus.Running) return status;
            if (status == NodeStatus.Failure) { index = 0; return status; }
            index++;
        }
        index = 0;
        return NodeStatus.Success;
    }
    internal override void Abort(BehaviorContext context, AbortReason reason)
    {
        base.Abort(context, reason);
        index = 0;
    }
}

internal sealed class FallbackNode(string id, IReadOnlyList<BehaviorNode> children)
    : CompositeNode(id, children)
{
    private int index;
    internal override NodeStatus OnTick(BehaviorContext context)
    {
        // Failure moves on to the next child. Success resets the index and returns at once, and
        // Running keeps the index for the next tick. If every child fails, or there are none, the
        // node fails.
        while (index < Children.Count)
        {
            var status = Children[index].Tick(context);
            if (status == NodeStatus.Failure) { index++; continue; }
            if (status != NodeStatus.Running) index = 0;
            return status;
        }
        index = 0;
        return NodeStatus.Failure;
    }
    internal override void Abort(BehaviorContext context, AbortReason reason)
    {
        base.Abort(context, reason);
        index = 0;
    }
}

internal sealed class ReactiveNode(string id, IReadOnlyList<BehaviorNode> children,
    bool sequence) : CompositeNode(id, children)
{
    private int running = -1;
    /// <summary>
    /// Starts again from the first child on every tick, so an earlier child can preempt a later one
    /// that is running. sequence true stops on any status but Success; false stops on any status
    /// but Failure.
    /// </summary>
    internal override NodeStatus OnTick(BehaviorContext context)
    {
        for (int i = 0; i < Children.Count; i++)
        {
            var status = Children[i].Tick(context);
            bool stop = sequence ? status != NodeStatus.Success : status != NodeStatus.Failure;
            if (stop)
            {
                // running is the child left Running last tick. Example in sequence mode: child 2
                // was running and child 0 now fails, so child 2 is aborted first.
                if (running > i) Children[running].Abort(context, AbortReason.NativeStateChanged);
                running = status == NodeStatus.Running ? i : -1;
                return status;
            }
        }
        running = -1;
        return sequence ? NodeStatus.Success : NodeStatus.Failure;
    }
    internal override void Abort(BehaviorContext context, AbortReason reason)
    {
        base.Abort(context, reason);
        running = -1;
    }
}

internal sealed class ParallelNode(string id, IReadOnlyList<BehaviorNode> children,
    ParallelThreshold success, ParallelThreshold failure) : CompositeNode(id, children)
{
    /// <summary>
    /// Holds one cached result per child. A child with a result is not ticked again until the node
    /// finishes or is aborted.
    /// </summary>
    private readonly NodeStatus?[] results = new NodeStatus?[children.Count];
    internal override NodeStatus OnTick(BehaviorContext context)
    {
        if (Children.Count == 0) return NodeStatus.Success;
        bool running = false;
        for (int i = 0; i < Children.Count; i++)
        {
            if (!results[i].HasValue)
            {
                var status = Children[i].Tick(context);
                if (status == NodeStatus.Running) { running = true; continue; }
                results[i] = status;
            }
            // The check runs after each child that has just finished, so the node can decide
            // before it ticks the later children this tick.
            var decision = Decide();
            if (decision != null) return Finish(context, decision.Value);
        }
        // With nothing running and no threshold met, the node fails. Example: two children, both
        // thresholds All, with results Success and Failure.
        return running ? NodeStatus.Running : Finish(context, NodeStatus.Failure);
    }
    internal override void Abort(BehaviorContext context, AbortReason reason)
    {
        base.Abort(context, reason);
        Array.Clear(results, 0, results.Length);
    }
    /// <summary>
    /// Failure is checked first, so it wins when both thresholds are met. One needs a single
    /// matching result, and any other threshold needs every child. Example: with three children and
    /// success One, the first Success decides.
    /// </summary>
    private NodeStatus? Decide()
    {
        int successCount = 0, failureCount = 0;
        for (int i = 0; i < results.Length; i++)
        {
            if (results[i] == NodeStatus.Success) successCount++;
            else if (results[i] == NodeStatus.Failure) failureCount++;
        }
        if (failureCount > 0 && (failure == ParallelThreshold.One || failureCount == results.Length))
            return NodeStatus.Failure;
        if (successCount > 0 && (success == ParallelThreshold.One || successCount == results.Length))
            return NodeStatus.Success;
        return null;
    }
    private NodeStatus Finish(BehaviorContext context, NodeStatus status)
    {
        // Aborts children that have no cached result, both those still Running and those not
        // ticked this tick. It then clears the cache so the next tick starts fresh.
        for (int i = 0; i < Children.Count; i++)
            if (!results[i].HasValue) Children[i].Abort(context,
                AbortReason.NativeStateChanged);
        Array.Clear(results, 0, results.Length);
        return status;
    }
}

internal sealed class InverterNode(string id, BehaviorNode child) : BehaviorNode(id)
{
    internal override IReadOnlyList<BehaviorNode> DebugChildren => new[] { child };
    /// <summary>
    /// Swaps Success and Failure; Running and any other status pass through unchanged.
    /// </summary>
    internal override NodeStatus OnTick(BehaviorContext context) => child.Tick(context)
        switch { NodeStatus.Success => NodeStatus.Failure, NodeStatus.Failure => NodeStatus.Success,
            var status => status };
    internal override void Abort(BehaviorContext context, AbortReason reason) =>
        child.Abort(context, reason);
}

internal sealed class SucceederNode(string id, BehaviorNode child) : BehaviorNode(id)
{
    internal override IReadOnlyList<BehaviorNode> DebugChildren => new[] { child };
    internal override NodeStatus OnTick(BehaviorContext context)
    {
        var status = child.Tick(context);
        return status == NodeStatus.Failure ? NodeStatus.Success : status;
    }
    internal override void Abort(BehaviorContext context, AbortReason reason) =>
        child.Abort(context, reason);
}

/// <summary>
/// In cooldown mode the child is blocked with Failure until seconds have passed since it last
/// finished. Otherwise the child is aborted and fails once it has been Running for seconds.
/// </summary>
internal sealed class TimedDecoratorNode(string id, BehaviorNode child,
    Func<BehaviorContext, double> seconds, bool cooldown) : BehaviorNode(id)
{
    private double readyAt;
    private double started = -1;
    internal override IReadOnlyList<BehaviorNode> DebugChildren => new[] { child };
    internal override NodeStatus OnTick(BehaviorContext context)
    {
        // readyAt starts at zero and the clock cannot go negative, so the first tick is never
        // blocked.
        if (cooldown && context.Time < readyAt) return NodeStatus.Failure;
        if (started < 0) started = context.Time;
        var status = child.Tick(context);
        // seconds is read again on every tick, and a negative value counts as zero. Example:
        // started at 10.0 with seconds 2, a Running result at 12.1 aborts the child.
        if (!cooldown && status == NodeStatus.Running &&
            context.Time - started >= Math.Max(0, seconds(context)))
        {
            child.Abort(context, AbortReason.NativeStateChanged);
            started = -1;
            return NodeStatus.Failure;
        }
        if (status != NodeStatus.Running)
        {
            started = -1;
            if (cooldown) readyAt = context.Time + Math.Max(0, seconds(context));
        }
        return status;
    }
    /// <summary>
    /// readyAt is kept, so an abort does not end a cooldown.
    /// </summary>
    internal override void Abort(BehaviorContext context, AbortReason reason)
    {
        child.Abort(context, reason);
        started = -1;
    }
}

internal sealed class RepeatNode(string id, BehaviorNode child,
    Func<BehaviorContext, int> count) : BehaviorNode(id)
{
    private int completed;
    internal override IReadOnlyList<BehaviorNode> DebugChildren => new[] { child };
    internal override NodeStatus OnTick(BehaviorContext context)
    {
        // The limit is read again on every tick. Zero succeeds without ticking the child, and a
        // negative limit repeats until a failure. Example with limit 3: the first two successes
        // return Running, and the third returns Success and resets the count.
        int limit = count(context);
        if (limit == 0) return NodeStatus.Success;
        var status = child.Tick(context);
        if (status == NodeStatus.Failure || status == NodeStatus.Success && limit > 0
            && ++completed >= limit)
        {
            completed = 0;
            return status;
        }
        if (status != NodeStatus.Running) status = NodeStatus.Running;
        return status;
    }
    internal override void Abort(BehaviorContext context, AbortReason reason)
    {
        child.Abort(context, reason);
        completed = 0;
    }
}

internal sealed class ChanceNode(string id, BehaviorNode child,
    Func<BehaviorContext, double> probability) : BehaviorNode(id)
{
    private bool? accepted;
    internal override IReadOnlyList<BehaviorNode> DebugChildren => new[] { child };
    internal override NodeStatus OnTick(BehaviorContext context)
    {
        // Rolls once per run of the child and keeps the result while the child is Running. The
        // probability is clamped to 0..1 and drawn from the context's seeded Random.
        accepted ??= context.Random.NextDouble() <= Math.Max(0, Math.Min(1,
            probability(context)));
        // A rejection clears the roll, so the next tick rolls again.
        if (!accepted.Value) { accepted = null; return NodeStatus.Failure; }
        var status = child.Tick(context);
        if (status != NodeStatus.Running) accepted = null;
        return status;
    }
    internal override void Abort(BehaviorContext context, AbortReason reason)
    {
        child.Abort(context, reason);
        accepted = null;
    }
}
