/*
 * Leaf node that picks a target with the game enemy AI's player search. It makes that target the
 * actor's target only when the actor is hostile to it.
 */
namespace CradleLoader.AI;

internal sealed class NativeFindTargetNode : BehaviorNode
{
    internal NativeFindTargetNode(string id) : base(id) {}

    internal override NodeStatus OnTick(BehaviorContext context)
    {
        var enemy = NativeEnemyHost.Enemy(context.Actor);
        var nai = enemy?.getAI();
        if (enemy == null || nai == null) { return NodeStatus.Failure; }
        // Use the game's own player scan, including regional behaviors and front/line-of-sight facts.
        if (nai.FD_SearchPlayer == null) { nai.FD_SearchPlayer = nai.SearchPlayerDefault; }
        var target = nai.FD_SearchPlayer(enemy, 0);
        if (target == null || !context.Actor.IsHostileTo(target)) { return NodeStatus.Failure; }
        // Success also depends on SetTarget accepting the target.
        return context.Actor.SetTarget(target) ? NodeStatus.Success : NodeStatus.Failure;
    }
}
