/*
 * Keeps one EnumExtender per enum type and returns the same one to every caller, so all mods
 * extending an enum draw numbers from one pool. The first call for a type fixes its allocation.
 * Later calls may repeat that allocation or pass null; a different one throws.
 */
using System;
using System.Collections.Generic;

using CradleLoader.Loader;

namespace CradleLoader.Enums
{
    /// <summary>
    /// Lets mods add values to the game's enums without reusing one that already exists.
    ///
    /// Vanilla enums are plain C# enums, so a second value that happens to equal the number
    /// of another behaves exactly like it: every switch that knows the first one also takes
    /// the second, and a save cannot say which of the two it meant. Using an extended range
    /// makes that error impossible instead of something to avoid by hand.
    /// </summary>
    public sealed class EnumsAPI
    {
        /// <summary>
        /// Values are stored as object because each extender is a different generic type; only For
        /// writes here, always under typeof(TEnum), so the cast on reading matches.
        /// </summary>
        private readonly Dictionary<Type, object> extenders = new Dictionary<Type, object>();

        internal EnumsAPI()
        {
        }

        /// <summary>
        /// The extender for <typeparamref name="TEnum"/>.
        ///
        /// An extender is shared by all mods: two asking for the same enum get the same one,
        /// so they cannot be handed the same number. <param name="allocation"/> is decided by
        /// the first to ask - after that a different one given here throws.
        /// </summary>
        public EnumExtender<TEnum> For<TEnum>(EnumAllocation allocation = null) where TEnum : struct, Enum
        {
            if (extenders.TryGetValue(typeof(TEnum), out var existing))
            {
                var extender = (EnumExtender<TEnum>)existing;
                // A null allocation skips the check, so a caller that does not care gets the
                // extender as it already is.
                if (allocation != null && !extender.Allocation.SameAs(allocation))
                    throw new InvalidOperationException(typeof(TEnum).FullName + " is already extended with allocation \"" + extender.Allocation + "\"; \"" + allocation + "\" was requested.");
                return extender;
            }

            allocation = allocation ?? EnumAllocation.AfterDefined();
            // The state directory is looked up only for a persisting allocation, the only case in
            // which the extender uses it.
            var created = new EnumExtender<TEnum>(allocation, allocation.Persist ? CLAPI.Paths.StateDir : null);
            extenders[typeof(TEnum)] = created;
            return created;
        }
    }
}
