/*
 * Marks a method as a console command with a required name and an optional description and usage;
 * VoidResult is a single shared value whose text is (done).
 */
using System;

namespace CradleLoader.DevConsole
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public sealed class CLCommandAttribute : Attribute
    {
        public CLCommandAttribute(string name) { Name = name; }
        public string Name { get; }
        public string Description { get; set; }
        public string Usage { get; set; }
    }

    internal sealed class VoidResult { internal static readonly VoidResult Instance = new VoidResult(); public override string ToString() { return "(done)"; } }
}
