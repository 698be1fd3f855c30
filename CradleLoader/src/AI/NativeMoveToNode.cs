/*
 * Leaf node that moves a game enemy toward its target by handing the enemy AI a move ticket aimed
 * at the target's x and bottom. It succeeds when within the stop distance or when that ticket
 * ends, and fails on a ticket error or when the AI or target is missing. Only one ticket is held
 * at a time. Release quits it if it is still active and clears it on every exit path and on Abort.
 */
using UnityEngine;

namespace CradleLoader.AI;

internal sealed class NativeMoveToNode : BehaviorNode
{
    private readonly System.Func<BehaviorContext, double> stopDistance;
    private nel.NaTicket ticket;
    private nel.NAI.TYPE ticketType;
    private int ticketPriority;

    internal NativeMoveToNode(string id, System.Func<BehaviorContext, double> stopDistance) : base(id)
    { this.stopDistance = stopDistance; }

    internal override NodeStatus OnTick(BehaviorContext context)
    {
        var nai = NativeEnemyHost.Enemy(context.Actor)?.getAI();
        var target = context.Actor.Target;
        // Release also runs here, so a held ticket is quit when the target is lost.
        if (nai == null || target == null) { Release(); return NodeStatus.Failure; }
        // Native stopDist is deliberately small; match the direct runtime's configurable facing distance.
        if (BehaviorGeometry.WithinRange(context.Actor, target, System.Math.Max(0.0, stopDistance(context))))
        {
            Release();
            return NodeStatus.Success;
        }
        if (ticket == null)
        {
            // The destination is fixed when the ticket is added, and the node does not re-aim
            // while it runs.
            var native = nai.AddMoveTicketFor(target.x, target.mbottom, null);
            if (native == null) { return NodeStatus.Failure; }
            ticket = native;
            // Type and priority are read back from the game's ticket, so later polls can tell when
            // it has been repurposed.
            ticketType = native.type;
            ticketPriority = native.priority;
            return NodeStatus.Running;
        }
        if (ticket.isError()) { Release(); return NodeStatus.Failure; }
        // A quit or repurposed ticket counts as arrival even if the stop distance was not reached.
        if (ticket.isQuit() || NativeEnemyHost.IsRemoved(ticket, ticketType, ticketPriority)) { Release(); return NodeStatus.Success; }
        return NodeStatus.Running;
    }
    internal override void Abort(BehaviorContext context, AbortReason reason) => Release();
    private void Release()
    {
        if (ticket != null && !NativeEnemyHost.IsRemoved(ticket, ticketType, ticketPriority) && !ticket.isQuit()) { ticket.quit(); }
        ticket = null;
    }
}
