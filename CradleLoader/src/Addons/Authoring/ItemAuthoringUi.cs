/*
 * Mutable item records that authoring code fills in, each property starting at a fixed default.
 * The use and cooking records report through IsEmpty whether any of their deciding fields is set.
 * The staff and grenade records also have CreateDefault factories that seed values from
 * AddonStaffStats.All and AddonGrenadeTypes. The chest and food records have only property
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CradleLoader.Addons.Authoring;

public sealed class ItemUseDocument
{
    public string Cure { get; set; } = string.Empty;
    public string Apply { get; set; } = string.Empty;
    public int ApplyLevel { get; set; } = 1;
    public int? Hp { get; set; }
    public int? MpCrack { get; set; }
    public int? Mp { get; set; }
    public int? Ep { get; set; }
    public float GradeMultiplier { get; set; } = 3f;
    /// <summary>
    /// ApplyLevel and GradeMultiplier are ignored here, so a record with only those changed still
    /// counts as empty; a null stat means that stat is unset.
    /// </summary>
    public bool IsEmpty => Hp is null && MpCrack is null && Mp is null && Ep is null && Cure.Length == 0 && Apply.Length == 0;
}

public sealed class ItemCookingDocument
{
    public string Type { get; set; } = string.Empty;
    public int Fullness { get; set; } = 1;
    public string Effects { get; set; } = string.Empty;
    /// <summary>
    /// Only Type decides emptiness; Fullness and Effects are not checked.
    /// </summary>
    public bool IsEmpty => Type.Length == 0;
}

public sealed class ItemStaffDocument
{
    /// <summary>
    /// Ordinal comparison makes stat-name lookups case-sensitive.
    /// </summary>
    public Dictionary<string, string> Stats { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
    public string Color { get; set; } = AddonStaffStats.DefaultColor;
    public string GlowPath { get; set; } = string.Empty;
    public string Look { get; set; } = string.Empty;
    public float HeadX { get; set; }
    public float HeadY { get; set; }
    public static ItemStaffDocument CreateDefault()
    {
        var value = new ItemStaffDocument();
        // Stats whose Default is an empty string get no entry.
        foreach (var stat in AddonStaffStats.All) if (stat.Default.Length > 0) value.Stats[stat.Name] = stat.Default;
        return value;
    }
}

public sealed class ItemGrenadeDocument
{
    public string Type { get; set; } = "Fire";
    public string Damage { get; set; } = "220 350";
    public string MpDamage { get; set; } = "0";
    public string Radius { get; set; } = "2.9 3.3";
    public string Color { get; set; } = string.Empty;
    public static ItemGrenadeDocument CreateDefault(string type)
    {
        // When Find returns null for the requested type, the "Fire" definition is used instead.
        var definition = AddonGrenadeTypes.Find(type) ?? AddonGrenadeTypes.Find("Fire");
        // Color is not taken from the definition and stays empty.
        return new ItemGrenadeDocument { Type = definition.Name, Damage = definition.Damage, MpDamage = definition.MpDamage, Radius = definition.Radius };
    }
}

public sealed class ItemChestDocument
{
    public bool Rare { get; set; }
    public string Color { get; set; } = AddonChestPrizes.DefaultColor;
    public string Prizes { get; set; } = string.Empty;
}

public sealed class ItemFoodDocument
{
    public int Fullness { get; set; } = 4;
    public string Effects { get; set; } = string.Empty;
    public float DigestRate { get; set; } = 1f;
    public bool Drink { get; set; }
    public bool EdibleInBattle { get; set; }
    public bool Rots { get; set; }
}
