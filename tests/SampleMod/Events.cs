/*
 * The sample mod's event-script commands: one [CLEventCommand] method that waits a few polls
 * before it is done, the calls it saw, for the tests to read, and one that names a built-in
 * command and is refused.
 */
using System.Collections.Generic;
using CradleLoader.Events;

namespace SampleMod
{
    public static class SampleEventCommands
    {
        /// <summary>Each call's arguments, in order.</summary>
        public static readonly List<string> Calls = new List<string>();

        /// <summary>SAMPLE_WAIT n: Wait until it has been called n times after the first.</summary>
        [CLEventCommand("SAMPLE_WAIT")]
        public static EventCommandResult Wait(string[] args)
        {
            Calls.Add(string.Join(" ", args));
            return Calls.Count <= int.Parse(args[0]) ? EventCommandResult.Wait : EventCommandResult.Done;
        }

        /// <summary>TX_LOAD is the loader's own command: this one is refused.</summary>
        [CLEventCommand("TX_LOAD")]
        public static EventCommandResult TakenName(string[] args) => EventCommandResult.Done;
    }
}
