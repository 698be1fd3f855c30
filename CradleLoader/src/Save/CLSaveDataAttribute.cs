using System;

namespace CradleLoader.Save;

/// <summary>
/// Marks a serialisable class as CradleLoader save data.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
public sealed class CLSaveDataAttribute(string id) : Attribute
{
    /// <summary>
    /// The save data's identifier.
    /// </summary>
    public string Id { get; } = id;

    /// <summary>
    /// The plugin-defined schema version.
    /// </summary>
    public int Version { get; set; } = 1;
}
