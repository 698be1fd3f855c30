/*
 * Marks a class whose public static string Xml holds a .cmap map; MapRegistry.ScanAll registers
 * it under the document's key, and the map runtime installs it into each world that is ready.
 */
using System;

namespace CradleLoader.Map
{
    /// <summary>Declares a new map through the class's <c>public static string Xml</c>.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public sealed class CLCmapAttribute : Attribute
    {
    }
}
