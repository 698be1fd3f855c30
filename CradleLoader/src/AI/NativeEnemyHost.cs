/*
 * Helpers for the game-enemy nodes: fetch the actor's character as a NelEnemy, and tell whether a
 * held ticket has ended or been repurposed.
 */
namespace CradleLoader.AI;

/// Typed access to the registry's host NelEnemy and its native NAI ticket stack.
internal static class NativeEnemyHost
{
    internal static nel.NelEnemy Enemy(AIActor actor) => actor.Character as nel.NelEnemy;
    internal static bool IsRemoved(nel.NaTicket ticket, nel.NAI.TYPE type, int priority) =>
        ticket.isQuitFinlized() || ticket.type != type || ticket.priority != priority;
}
