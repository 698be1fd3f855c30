/*
 * Leaf node that has the actor's game enemy AI perform one action, such as a back step. It adds a
 * ticket of a given type and priority and then follows that ticket until it errors, quits or is
 * removed. Start adds the ticket on the first tick, later ticks poll it, and Finish or Release
 * clear it so the next tick starts fresh. A ticket whose type or priority changes is treated as no
 * longer this node's.
 */
namespace CradleLoader.AI;

internal sealed class NativeActionNode : BehaviorNode
{
    private const float BackStepMinLength = 6f;
    private const float BackStepMaxLength = 15f;
    private readonly nel.NAI.TYPE type;
    private readonly System.Func<BehaviorContext, int> priority;
    private readonly bool waitRecovery;
    private nel.NaTicket ticket;
    /// <summary>
    /// The priority resolved at Start. It is compared on every poll, because a ticket with a
    /// different priority has been reused for another action.
    /// </summary>
    private int ticketPriority;
    /// <summary>
    /// Counts polls since Start. A value of 1 marks the tick right after the ticket was added.
    /// </summary>
    private int ticketAge;

    internal NativeActionNode(string id, nel.NAI.TYPE type, System.Func<BehaviorContext, int> priority,
        bool waitRecovery) : base(id)
    { this.type = type; this.priority = priority; this.waitRecovery = waitRecovery; }

    internal override NodeStatus OnTick(BehaviorContext context)
    {
        var nai = NativeEnemyHost.Enemy(context.Actor)?.getAI();
        if (nai == null) { return NodeStatus.Failure; }

        if (ticket == null)
        {
            if (!Start(nai, context)) { return NodeStatus.Failure; }
            return NodeStatus.Running;
        }

        ticketAge++;
        var native = ticket;
        if (native.isError()) { return Finish(NodeStatus.Failure); }
        bool removed = NativeEnemyHost.IsRemoved(native, type, ticketPriority);
        bool quit = !removed && native.isQuit();
        // While the ticket is still this node's and has not quit, the action is in progress.
        if (!removed && !quit) { return NodeStatus.Running; }

        // Some native ticket paths remain wholly unable to start (for example a ground-only action with
        // no platform). Report that as a failed attempt on the first immediate quit, but do not fail a
        // valid ticket that was quietly processed or removed by its next native update.
        if (ticketAge == 1 && native.t <= 0 && native.isQuit() && type != nel.NAI.TYPE.DISCOVERED) { return Finish(NodeStatus.Failure); }
        // With waitRecovery, a quit ticket that is still this node's keeps the node Running until
        // the game finalises or repurposes it.
        if (waitRecovery && !removed) { return NodeStatus.Running; }
        return Finish(NodeStatus.Success);
    }

    private bool Start(nel.NAI nai, BehaviorContext context)
    {
        int resolvedPriority = priority(context);
        // Back steps use AddTicketBackStep with lengths fixed at 6 to 15. Every other type uses
        // AddTicket.
        var native = type == nel.NAI.TYPE.BACK_STEP
            ? nai.AddTicketBackStep(resolvedPriority, BackStepMinLength, BackStepMaxLength, false)
            : nai.AddTicket(type, resolvedPriority, true);
        if (native == null) { return false; }
        ticket = native;
        ticketPriority = resolvedPriority;
        ticketAge = 0;
        return true;
    }
    private NodeStatus Finish(NodeStatus status) { ticket = null; return status; }
    internal override void Abort(BehaviorContext context, AbortReason reason) => Release();
    private void Release()
    {
        // Only a ticket that is still this node's and not yet quitting is quit. This way Abort
        // never ends an action the game has already reassigned.
        if (ticket != null && !NativeEnemyHost.IsRemoved(ticket, type, ticketPriority) && !ticket.isQuit()) { ticket.quit(); }
        ticket = null;
    }
}
