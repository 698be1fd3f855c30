/*
 * Record for a skill contributed by an add-on, linking it to an item id, localisation keys and an
 * icon, plus an unlock policy, the tab it appears on and a trigger key. Like the other
 * definitions, it only stores what its internal constructor receives and implements its descriptor
 * with constant values.
 */
using System;
using System.Reflection;

using CradleLoader.Addons.Authoring;

namespace CradleLoader.Addons.Definitions;

public sealed class SkillDefinition : AddonDefinition, ISkillDescriptor
{
    internal SkillDefinition(
        string id,
        string itemId,
        string titleKey,
        string descriptionKey,
        string icon,
        AddonSkillUnlockPolicy unlock,
        AddonSkillTab tab,
        string triggerKey,
        Type behaviorType,
        Assembly providerAssembly)
        : base(id, behaviorType, providerAssembly)
    {
        ItemId = itemId;
        TitleKey = titleKey;
        DescriptionKey = descriptionKey;
        Icon = icon;
        Unlock = unlock;
        Tab = tab;
        TriggerKey = triggerKey;
    }
    public string TriggerKey { get; }

    public AddonSkillTab Tab { get; }

    public string ItemId { get; }

    public string TitleKey { get; }

    public string DescriptionKey { get; }

    public string Icon { get; }

    public AddonSkillUnlockPolicy Unlock { get; }

    /// <summary>
    /// Constant, so every skill built here reports add-on origin with no native key and stays
    /// writable, regardless of its provider assembly.
    /// </summary>
    public ContentOrigin Origin => ContentOrigin.Addon;

    public string NativeKey => null;

    public bool IsReadOnly => false;
}
