/*
 * Leaf melee node that hits the target through the actor once per cooldown, with knockback pointed
 * away from the actor. It keeps going only while the target is alive, hostile and in range; if any
 * of these stops being true, the node fails.
 */
namespace CradleLoader.AI;

internal sealed class AttackTargetNode : BehaviorNode
{
    private readonly System.Func<BehaviorContext, double> range;
    private readonly System.Func<BehaviorContext, int> damage;
    private readonly System.Func<BehaviorContext, double> cooldown;
    /// <summary>
    /// The time before which no new hit happens. It starts at 0, so the first in-range tick
    /// attacks. It persists across ticks and runs.
    /// </summary>
    private double readyAt;
    private const float KnockbackX = 0.1f;
    private const float KnockbackY = -0.05f;

    internal AttackTargetNode(string id, System.Func<BehaviorContext, double> range,
        System.Func<BehaviorContext, int> damage, System.Func<BehaviorContext, double> cooldown) : base(id)
    {
        this.range = range;
        this.damage = damage;
        this.cooldown = cooldown;
    }

    internal override NodeStatus OnTick(BehaviorContext context)
    {
        var target = context.Actor.Target;
        if (target == null || !target.is_alive || !context.Actor.IsHostileTo(target)) { return NodeStatus.Failure; }
        if (!BehaviorGeometry.WithinRange(context.Actor, target, System.Math.Max(0.0, range(context)))) { return NodeStatus.Failure; }
        // During the cooldown the node waits rather than failing.
        if (context.Time < readyAt) { return NodeStatus.Running; }
        int value = System.Math.Max(0, damage(context));
        // Damage of zero or below fails instead of landing an empty hit.
        if (value == 0) { return NodeStatus.Failure; }

        // A target at the same x as the actor is pushed right.
        float knock = target.x >= context.Actor.X ? KnockbackX : -KnockbackX;
        context.Actor.HitTarget(target, value, knock, KnockbackY);
        readyAt = context.Time + System.Math.Max(0.0, cooldown(context));
        // The node stays Running while the target survives, so the parent keeps attacking, and
        // succeeds once the hit kills it. A cooldown of 1.5 at Time 10 allows the next hit at
        // 11.5.
        return target.is_alive ? NodeStatus.Running : NodeStatus.Success;
    }
}
