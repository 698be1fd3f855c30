/*
 * Leaf node that walks the actor toward its target by setting only the horizontal velocity,
 * leaving vertical velocity as it is. It faces the target while it moves and stops dead once
 * within the stop distance.
 */
using UnityEngine;

namespace CradleLoader.AI;

internal sealed class MoveToTargetNode : BehaviorNode
{
    private readonly System.Func<BehaviorContext, double> speed;
    private readonly System.Func<BehaviorContext, double> stopDistance;

    internal MoveToTargetNode(string id, System.Func<BehaviorContext, double> speed,
        System.Func<BehaviorContext, double> stopDistance) : base(id)
    {
        this.speed = speed;
        this.stopDistance = stopDistance;
    }

    internal override NodeStatus OnTick(BehaviorContext context)
    {
        var target = context.Actor.Target;
        if (target == null) { return NodeStatus.Failure; }
        double dx = target.x - context.Actor.X;
        double dy = target.y - context.Actor.Y;
        if (System.Math.Sqrt(dx * dx + dy * dy) <= System.Math.Max(0.0, stopDistance(context)))
        {
            context.Actor.SetVelocity(
                new Vector2(0, context.Actor.VelocityY));
            return NodeStatus.Success;
        }
        // A dx of exactly zero counts as facing right.
        context.Actor.SetFacing(dx >= 0 ? CradleLoader.API.GameFacing.Right : CradleLoader.API.GameFacing.Left,
            false);
        float sign = dx >= 0 ? 1 : -1;
        // A negative speed is clamped to zero. The actor then turns toward the target but stands
        // still, and the node still reports Running.
        float vx = (float)System.Math.Max(0.0, speed(context)) * sign;
        context.Actor.SetVelocity(
            new Vector2(vx, context.Actor.VelocityY));
        return NodeStatus.Running;
    }
    internal override void Abort(BehaviorContext context, AbortReason reason)
    {
        // Abort only zeroes horizontal velocity on an actor that is still valid.
        if (context.Actor.IsValid)
        {
            context.Actor.SetVelocity(new Vector2(0,
                context.Actor.VelocityY));
        }
    }
}
