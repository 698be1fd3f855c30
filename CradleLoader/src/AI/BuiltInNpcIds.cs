/*
 * NPC ids the loader keeps for itself, which content must not reuse.
 */
using System;
using System.Collections.Generic;

namespace CradleLoader.AI;

/// Loader-owned NPC ids that content may not reuse.
internal static class BuiltInNpcIds
{
    internal const string CustomBasic = "custom.basic";
    internal const string CityCasterDefault = "citycaster.default";
    internal const string CityCasterTd = "citycaster.td";
    internal const string ShadowNoel = "shadow.noel";

    internal static bool IsReserved(string id) => Reserved.Contains(id);
    /// <summary>
    /// The check is ordinal, so differently cased ids are not reserved. 'noel.scripted' is reserved
    /// even though it has no named constant.
    /// </summary>
    private static readonly HashSet<string> Reserved = new HashSet<string>(StringComparer.Ordinal)
    { CustomBasic, CityCasterDefault, CityCasterTd, ShadowNoel, "noel.scripted" };
}
