/*
 * Holds one value an extender created: the key it was asked for under, its shown name, the enum
 * value and that value's number, and whatever owner object the requester attached. Nothing changes
 * after construction.
 */
using System;

namespace CradleLoader.Enums
{
    /// <summary>
    /// One value created on <typeparamref name="TEnum"/>, with what it is and who asked for it.
    /// </summary>
    public sealed class EnumExtension<TEnum> where TEnum : struct, Enum
    {
        internal EnumExtension(string key, string name, TEnum value, long number, object owner)
        {
            Key = key;
            Name = name;
            Value = value;
            Number = number;
            Owner = owner;
        }

        public string Key { get; }
        public string Name { get; }
        public TEnum Value { get; }
        /// <summary>
        /// The same value as Value, widened to long so any underlying type fits.
        /// </summary>
        internal long Number { get; }
        public object Owner { get; }

        public override string ToString()
        {
            // For example, an enum Kind with the name Foo at 300 prints "Kind.Foo = 300".
            return typeof(TEnum).Name + "." + Name + " = " + Number;
        }
    }
}
