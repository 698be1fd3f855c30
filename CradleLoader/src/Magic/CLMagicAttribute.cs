/*
 * Marks a class that declares one custom magic: its id and display name here, its spell script in
 * the class's static Cast(MagicCast) method returning a Task. MagicRegistry.Scan registers it at
 * start under an MGKIND number of its own.
 */
using System;

namespace CradleLoader.Magic
{
    /// <summary>Declares a custom magic whose script is the class's <c>static Task Cast(MagicCast)</c>.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public sealed class CLMagicAttribute : Attribute
    {
        /// <param name="id">The id scripts and AI trees name the magic by.</param>
        public CLMagicAttribute(string id) { Id = id; }

        /// <summary>The id scripts and AI trees name the magic by.</summary>
        public string Id { get; }

        /// <summary>The name the Magic tab shows.</summary>
        public string Name { get; set; }
    }
}
