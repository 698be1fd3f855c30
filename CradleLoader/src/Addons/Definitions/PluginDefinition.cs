/*
 * Record for an upgrade plugin tied to an item id, with localisation keys, an icon and an integer
 * cost, plus the behaviour type and assembly handed to the base. Its descriptor answers are
 * constant: add-on origin, no native key, not read-only.
 */
using System.Reflection;

namespace CradleLoader.Addons.Definitions;

public sealed class PluginDefinition : AddonDefinition, IPluginDescriptor
{
    internal PluginDefinition(
        string id,
        string itemId,
        string titleKey,
        string descriptionKey,
        string icon,
        int cost,
        System.Type behaviorType,
        Assembly providerAssembly)
        : base(id, behaviorType, providerAssembly)
    {
        ItemId = itemId;
        TitleKey = titleKey;
        DescriptionKey = descriptionKey;
        Icon = icon;
        Cost = cost;
    }

    public string ItemId { get; }

    public string TitleKey { get; }

    public string DescriptionKey { get; }

    public string Icon { get; }

    public int Cost { get; }

    public ContentOrigin Origin => ContentOrigin.Addon;

    public string NativeKey => null;

    public bool IsReadOnly => false;
}
