/*
 * What every item, plugin and skill record tells about itself whatever its kind: where it comes
 * from, the game's own key for it when it has one, and whether it may be changed. Items also say
 * whether they exist only as a record.
 */
namespace CradleLoader.Addons.Definitions;

public enum ContentOrigin
{
    /// <summary>Contributed by an add-on document.</summary>
    Addon,
}

public interface IItemDescriptor
{
    ContentOrigin Origin { get; }

    /// <summary>The game's item key, or null when the record has none of its own.</summary>
    string NativeKey { get; }

    bool IsReadOnly { get; }

    /// <summary>True for an item that has no entry in the game's item table.</summary>
    bool IsVirtual { get; }
}

public interface IPluginDescriptor
{
    ContentOrigin Origin { get; }

    string NativeKey { get; }

    bool IsReadOnly { get; }
}

public interface ISkillDescriptor
{
    ContentOrigin Origin { get; }

    string NativeKey { get; }

    bool IsReadOnly { get; }
}
