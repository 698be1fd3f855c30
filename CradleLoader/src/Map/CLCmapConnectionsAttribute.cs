/*
 * Marks the class whose public static string Xml holds a mod's .cmapc links between maps; only
 * the first such class of each mod is read.
 */
using System;

namespace CradleLoader.Map
{
    /// <summary>Declares map links through the class's <c>public static string Xml</c>.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public sealed class CLCmapConnectionsAttribute : Attribute
    {
    }
}
