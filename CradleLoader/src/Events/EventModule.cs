/*
 * Starts mod event commands and lets one keep running across polls. Initialize has the registry
 * scan for commands. ModCommandWait re-dispatches a command with its saved arguments and location
 * each time the event system polls it, until the handler returns something other than Wait.
 */
namespace CradleLoader.Events;

using CradleLoader;
using evt;
using HarmonyLib;
using nel;
using XX;

/// <summary>
/// Sets up the event commands that mods register.
/// </summary>
internal static class EventModule
{
    /// <summary>Registers every mod's event commands.</summary>
    internal static void Initialize()
    {
        // Scan before anything else dispatches an event, so every mod's commands are known
        // before the first row is parsed.
        EventCommandRegistry.ScanAll();
    }
}

/// <summary>
/// A wait that keeps polling a mod command's handler until it stops returning
/// <see cref="EventCommandResult.Wait"/>. The first call does not dispatch and keeps
/// waiting.
/// </summary>
internal sealed class ModCommandWait : evt.IEventWaitListener
{
    private readonly EventCommand command;
    private readonly string[] args;
    private readonly string where;

    internal ModCommandWait(EventCommand command, string[] args, string where)
    {
        this.command = command;
        this.args = args;
        this.where = where;
    }

    public bool EvtWait(bool is_first = false)
    {
        // On the first poll the handler is not called; returning true keeps the event waiting
        // until the next poll.
        if (is_first) return true;
        return EventCommandRegistry.Dispatch(command, args, where) == EventCommandResult.Wait;
    }
}
