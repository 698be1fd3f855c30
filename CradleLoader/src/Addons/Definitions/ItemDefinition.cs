/*
 * Describes an add-on item as one ItemDefinition plus optional detail records for use, cooking,
 * staff, grenade, chest and food behaviour, each a separate immutable class. Every constructor is
 * internal and only assigns its arguments, with no checks, defaults or copies, so collections and
 * arrays handed in stay shared with whoever built them. ItemDefinition passes the identifier,
 * behaviour type and assembly to AddonDefinition and answers IItemDescriptor with fixed values.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using CradleLoader.Addons.Authoring;

namespace CradleLoader.Addons.Definitions;

/// <summary>
/// Hp, MpCrack, Mp and Ep are nullable, so an effect left unset stays distinct from an explicit
/// zero; ApplyLevel and GradeMultiplier always carry a value.
/// </summary>
public sealed class ItemUseEffect
{
    internal ItemUseEffect(int? hp, int? mpCrack, int? mp, int? ep, IReadOnlyList<string> cure,
        IReadOnlyList<string> apply, int applyLevel, float gradeMultiplier)
    {
        Hp = hp;
        MpCrack = mpCrack;
        Mp = mp;
        Ep = ep;
        Cure = cure;
        Apply = apply;
        ApplyLevel = applyLevel;
        GradeMultiplier = gradeMultiplier;
    }
    public int? Hp { get; }
    public int? MpCrack { get; }
    public int? Mp { get; }
    public int? Ep { get; }
    public IReadOnlyList<string> Cure { get; }
    public IReadOnlyList<string> Apply { get; }
    public int ApplyLevel { get; }
    public float GradeMultiplier { get; }
}

/// <summary>
/// Effects is a list of pairs rather than a dictionary, so the given order is kept and the same key
/// may appear more than once.
/// </summary>
public sealed class ItemCookingInfo
{
    internal ItemCookingInfo(string type, int fullness, IReadOnlyList<KeyValuePair<string, int>> effects)
    {
        Type = type;
        Fullness = fullness;
        Effects = effects;
    }
    public string Type { get; }
    public int Fullness { get; }
    public IReadOnlyList<KeyValuePair<string, int>> Effects { get; }
}

/// <summary>
/// Stats maps each name to a float array whose length is not fixed here; LookImage is a factory, so
/// its image is produced only when a caller invokes it.
/// </summary>
public sealed class ItemStaffInfo
{
    internal ItemStaffInfo(IReadOnlyDictionary<string, float[]> stats, uint colorArgb, float headX, float headY, string glowPath, Func<XX.MImage> lookImage)
    {
        Stats = stats;
        ColorArgb = colorArgb;
        HeadX = headX;
        HeadY = headY;
        GlowPath = glowPath;
        LookImage = lookImage;
    }
    public IReadOnlyDictionary<string, float[]> Stats { get; }
    public uint ColorArgb { get; }
    public float HeadX { get; }
    public float HeadY { get; }
    public string GlowPath { get; }
    public Func<XX.MImage> LookImage { get; }
}

/// <summary>
/// ColorArgb is nullable here, unlike in the staff and chest records, so a grenade may leave its
/// colour unset. The float[] properties return the stored arrays themselves, so their elements can
/// be changed through them.
/// </summary>
public sealed class ItemGrenadeInfo
{
    internal ItemGrenadeInfo(string type, float[] damage, float[] mpDamage, float[] radius, uint? colorArgb)
    {
        Type = type;
        Damage = damage;
        MpDamage = mpDamage;
        Radius = radius;
        ColorArgb = colorArgb;
    }
    public string Type { get; }
    public float[] Damage { get; }
    public float[] MpDamage { get; }
    public float[] Radius { get; }
    public uint? ColorArgb { get; }
}

public sealed class ItemChestInfo
{
    internal ItemChestInfo(bool rare, uint colorArgb, IReadOnlyList<AddonChestPrize> prizes)
    {
        Rare = rare;
        ColorArgb = colorArgb;
        Prizes = prizes;
    }
    public bool Rare { get; }
    public uint ColorArgb { get; }
    public IReadOnlyList<AddonChestPrize> Prizes { get; }
}

/// <summary>
/// Shares the fullness and effect-pair shape of ItemCookingInfo and adds flags for drinking, eating
/// in battle and rotting, plus a digest rate.
/// </summary>
public sealed class ItemFoodInfo
{
    internal ItemFoodInfo(int fullness, IReadOnlyList<KeyValuePair<string, int>> effects,
        bool drink, bool edibleInBattle, bool rots, float digestRate)
    {
        Fullness = fullness;
        Effects = effects;
        Drink = drink;
        EdibleInBattle = edibleInBattle;
        Rots = rots;
        DigestRate = digestRate;
    }
    public int Fullness { get; }
    public IReadOnlyList<KeyValuePair<string, int>> Effects { get; }
    public bool Drink { get; }
    public bool EdibleInBattle { get; }
    public bool Rots { get; }
    public float DigestRate { get; }
}

public sealed class ItemDefinition : AddonDefinition, IItemDescriptor
{
    internal ItemDefinition(
        string id,
        string nameKey,
        string descriptionKey,
        string icon,
        string color,
        int price,
        int stackLimit,
        string category,
        ItemUseEffect useEffect,
        ItemCookingInfo cooking,
        AddonItemKind kind,
        ItemStaffInfo staff,
        ItemGrenadeInfo grenade,
        ItemChestInfo chest,
        ItemFoodInfo food,
        Type behaviorType,
        Assembly providerAssembly)
        : base(id, behaviorType, providerAssembly)
    {
        NameKey = nameKey;
        DescriptionKey = descriptionKey;
        Icon = icon;
        Color = color;
        Price = price;
        StackLimit = stackLimit;
        Category = category;
        UseEffect = useEffect;
        Cooking = cooking;
        Kind = kind;
        Staff = staff;
        Grenade = grenade;
        Chest = chest;
        Food = food;
    }

    public string NameKey { get; }

    public string DescriptionKey { get; }

    public string Icon { get; }

    public string Color { get; }

    public int Price { get; }

    public int StackLimit { get; }

    public string Category { get; }

    public ItemUseEffect UseEffect { get; }

    public ItemCookingInfo Cooking { get; }

    public AddonItemKind Kind { get; }

    public ItemStaffInfo Staff { get; }

    public ItemGrenadeInfo Grenade { get; }

    public ItemChestInfo Chest { get; }

    public ItemFoodInfo Food { get; }

    /// <summary>
    /// Fixed answers, whatever the constructor received: every item built here reports add-on
    /// origin, no native key, and is neither read-only nor virtual.
    /// </summary>
    public ContentOrigin Origin => ContentOrigin.Addon;

    public string NativeKey => null;

    public bool IsReadOnly => false;

    public bool IsVirtual => false;
}
