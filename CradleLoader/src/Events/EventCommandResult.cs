/*
 * What a mod's event command made of its script line: not its line (the game reads it), done, still
 * running (polled again each frame until it returns something else), or failed (reported).
 */
namespace CradleLoader.Events
{
    /// <summary>The result of an event command.</summary>
    public enum EventCommandResult
    {
        /// <summary>The command did not take the line; the game handles it.</summary>
        NotHandled,
        /// <summary>The line is done; the script goes on.</summary>
        Done,
        /// <summary>The command is still running; it is called again until it returns another result.</summary>
        Wait,
        /// <summary>The command failed; the failure is reported and the script goes on.</summary>
        Error
    }
}
