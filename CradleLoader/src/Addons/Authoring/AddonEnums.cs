/*
 * The names the add-on documents and trigger keys use: which document a text is, an item's kind,
 * how a skill is learned and which tab shows it, and the keyboard modifiers of a trigger. The
 * documents read and write these member names as attribute text.
 */
using System;

namespace CradleLoader.Addons.Authoring;

public enum AddonDocumentKind
{
    /// <summary>A &lt;CItem&gt; document.</summary>
    Item,
    /// <summary>A &lt;CSkill&gt; document.</summary>
    Skill,
    /// <summary>A &lt;CPlugin&gt; document.</summary>
    Plugin,
}

/// <summary>
/// Item is 0, the kind an item without a Kind attribute has.
/// </summary>
public enum AddonItemKind
{
    Item,
    Staff,
    Grenade,
    Chest,
    Food,
}

public enum AddonSkillUnlockPolicy
{
    /// <summary>The skill is learned by using up the item named by its ItemId.</summary>
    ConsumeOwnerItem,
}

public enum AddonSkillTab
{
    Attack,
}

[Flags]
public enum AddonKeyModifiers
{
    None = 0,
    Ctrl = 1,
    Shift = 2,
    Alt = 4,
}
