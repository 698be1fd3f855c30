/*
 * Exposes the error log to mods. Report records an exception directly, and the two Guard overloads
 * run a delegate, turning any exception into a report plus a false or fallback result. None of
 * them pass an owner, so ErrorLog credits each exception from its stack frames.
 */
using System;

using BepInEx;
using BepInEx.Logging;

namespace CradleLoader.Errors
{
    /// <summary>
    /// Malfunctions: the places that swallow exceptions to keep running.
    ///
    /// Every one of them is a bug report with no one to send it to. Catching on
    /// its own is what keeps a version mismatch or one bad mod from taking the
    /// rest down; staying silent is what makes those failures unfindable.
    /// </summary>
    public sealed class ErrorsAPI
    {
        /// <summary>
        /// Internal, so mods use the instance the framework provides rather than creating their
        /// own.
        /// </summary>
        internal ErrorsAPI()
        {
        }

        /// <summary>
        /// Records an exception a mod or framework caught and is handling. This is for
        /// catches that stay local - probing, compatibility checks - so they are logged
        /// once rather than every time while still being visible on the status panel.
        /// </summary>
        /// <param name="context">What was being attempted, phrased to follow
        /// "Error while" in the log: "rebuilding the script table". Null for a
        /// message that stands on its own.</param>
        public void Report(Exception exception, string context = null)
        {
            // This writes to the log as well, at the first sighting and at every power of ten.
            ErrorLog.Report(exception, context);
        }

        /// <summary>
        /// Runs <paramref name="action"/>, reporting anything thrown instead of
        /// letting it reach the game.
        /// </summary>
        public bool Guard(Action action, string context)
        {
            // A null action counts as success and reports nothing.
            if (action == null) return true;
            try
            {
                action();
                return true;
            }
            catch (Exception exception)
            {
                ErrorLog.Report(exception, context);
                // The exception stops here; the caller learns of it only through this false.
                return false;
            }
        }

        /// <summary>
        /// <see cref="Guard(Action, string)"/> for a call that produces a value,
        /// with <paramref name="fallback"/> standing in when it throws.
        /// </summary>
        public T Guard<T>(Func<T> func, T fallback, string context)
        {
            // A null func gives the fallback without any report, so it is indistinguishable from a
            // call that threw.
            if (func == null) return fallback;
            try
            {
                return func();
            }
            catch (Exception exception)
            {
                ErrorLog.Report(exception, context);
                return fallback;
            }
        }
    }
}
