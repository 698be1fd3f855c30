/*
 * Sets how an enum extender picks numbers: either just above the enum's highest defined value each
 * session, or from a fixed start with the numbers remembered per game. Instances come only from
 * the two factory methods, and EnumsAPI uses SameAs to keep every mod on one allocation per enum.
 */
using System;

namespace CradleLoader.Enums
{
    /// <summary>
    /// Where an extender's new values come from.
    /// </summary>
    public sealed class EnumAllocation
    {
        /// <param name="start">The first value to hand out. Null starts just above the highest defined value.</param>
        /// <param name="max">The largest value that may be handed out. Null for the top of the type's range.</param>
        /// <param name="persist">Remembers the value given to a key, per game (see <see cref="EnumsAPI"/>).</param>
        /// <param name="isTaken">Whether a number is already used elsewhere; a taken number is never handed out.</param>
        private EnumAllocation(long? start, long? max, bool persist, Func<long, bool> isTaken)
        {
            Start = start;
            Max = max;
            Persist = persist;
            IsTaken = isTaken;
        }

        /// <summary>Values above the highest defined one, handed out fresh each session and not remembered.</summary>
        public static EnumAllocation AfterDefined()
        {
            // Start null makes the extender count from the highest defined value plus one; there
            // is no extra occupancy check.
            return new EnumAllocation(null, null, false, null);
        }

        /// <summary>
        /// A value a save can refer to: keys are remembered per game, so a key keeps
        /// its number across sessions as long as its mod is still there.
        /// </summary>
        /// <param name="start">Where unclaimed keys start counting.</param>
        /// <param name="max">The largest value handed out; null for the top of the type's range.</param>
        /// <param name="isTaken">Whether a number is already used elsewhere; a taken number is never handed out.</param>
        public static EnumAllocation Persistent(long start, long? max = null,
            Func<long, bool> isTaken = null)
        {
            // Start is always set here, which is what ToString uses to show this case.
            return new EnumAllocation(start, max, true, isTaken);
        }

        internal long? Max { get; }
        internal long? Start { get; }
        internal bool Persist { get; }
        internal Func<long, bool> IsTaken { get; }

        /// <summary>
        /// IsTaken is left out of the comparison, so Persistent(1000) with two different callbacks
        /// counts as the same, and only the first caller's callback is used.
        /// </summary>
        internal bool SameAs(EnumAllocation other)
        {
            return other != null
                && Start == other.Start
                && Max == other.Max
                && Persist == other.Persist;
        }

        public override string ToString()
        {
            // Max is not shown; Persistent(1000) gives "from 1000 upwards, persisted".
            if (Start.HasValue)
                return "from " + Start + " upwards" + (Persist ? ", persisted" : "");
            return "after defined values";
        }
    }
}
