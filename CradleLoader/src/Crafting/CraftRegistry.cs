/*
 * Discovers authored recipes in every plugin assembly. Each marked type's Xml is read, parsed into
 * a CctDocument, and each recipe is recorded as a CraftEntry. Each entry is then validated on its
 * own. A bad table lands in tableErrors, while a bad recipe is marked rejected but stays in
 * Entries. All state is static and is rebuilt from scratch by ScanAll.
 */
namespace CradleLoader.Crafting;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CradleLoader.Crafting.Authoring;
using CradleLoader.Infra;
using CradleLoader.Loader;

/// <summary>Bootstrap-side discovery of authored recipes. Per mod: gather
/// [CLCraftTable] types, read their Xml, parse + validate it, record every
/// recipe. No game types anywhere.</summary>
internal static class CraftRegistry
{
    /// <summary>
    /// Holds accepted and rejected recipes alike, in scan order.
    /// </summary>
    private static readonly List<CraftEntry> entries = new();
    /// <summary>
    /// One line per table that could not be read or parsed, in the form "who: reason".
    /// </summary>
    private static readonly List<string> tableErrors = new();

    /// <summary>ids already used for this mod, case-sensitive; the second user of an id
    /// is rejected so the first one's key stays unique.</summary>
    private static readonly Dictionary<string, HashSet<string>> idsByMod =
        new(StringComparer.Ordinal);

    private const string Tag = "[CradleLoader.Crafting]";
    private const string XmlProperty = "Xml";

    /// <summary>
    /// Set at the start of ScanAll, so EnsureScanned runs the scan once; calling ScanAll directly
    /// always rescans.
    /// </summary>
    private static bool scanned;

    internal static IReadOnlyList<CraftEntry> Entries => entries;
    internal static IReadOnlyList<string> TableErrors => tableErrors;

    internal static void EnsureScanned()
    {
        if (!scanned)
            ScanAll();
    }

    internal static void ScanAll()
    {
        // All three collections are cleared together, so a rescan cannot report an id as taken by
        // an earlier scan's recipe.
        entries.Clear();
        tableErrors.Clear();
        idsByMod.Clear();
        scanned = true;

        foreach (Assembly assembly in CLAPI.Modules.PluginAssemblies)
        {
            // Falls back to the assembly's simple name when ModulesAPI gives no mod id.
            string modId = ModulesAPI.ModIdOf(assembly) ?? assembly.GetName().Name;

            foreach (Type type in CLAPI.Types.Of(assembly))
            {
                try
                {
                    // The attribute is looked up on the type itself only, so subclasses of a
                    // marked class are not scanned.
                    if (type.GetCustomAttribute<CLCraftTableAttribute>(false) == null)
                        continue;
                    ReadTable(type, assembly, modId);
                }
                catch (Exception e)
                {
                    // A failure in one type is reported, and scanning carries on with the next
                    // type.
                    CLAPI.Errors.Report(e, $"scanning {type.FullName} from {modId}");
                }
            }
        }

        // Tables are counted by distinct names among entries, so a table with no recipes or an
        // unreadable one is not counted there. Example: tables of 3 and 2 recipes with 1 rejected
        // log "Found 4 … in 2 table(s); 1 rejected".
        int total = entries.Count(e => !e.Rejected);
        Plugin.Logger.LogInfo($"{Tag} Found {total} custom recipe(s) in "
            + $"{entries.Select(e => e.TableName).Distinct().Count()} table(s); "
            + $"{entries.Count - total} rejected, {tableErrors.Count} table(s) unreadable.");
    }

    private static void ReadTable(Type type, Assembly assembly, string modId)
    {
        string who = $"[CLCraftTable] {type.FullName} ({modId})";
        string xml = ReadXml(type, who);
        if (xml == null)
            return;

        CctDocument doc;
        // A parse failure drops the whole table; no entries from it are added.
        try { doc = CctDocument.Parse(xml, type.Name + ".cct"); }
        catch (Exception e) { Fail($"{who}: the table does not parse", e.Message, e); return; }

        foreach (CctRecipe recipe in doc.Recipes)
        {
            var entry = new CraftEntry
            {
                ModId = modId,
                Owner = assembly,
                TableName = type.FullName,
                RecipeId = recipe.Id,
                Recipe = recipe,
                Key = CctDocument.IsValidId(recipe.Id)
                    ? CctDocument.RuntimeKey(modId, recipe.Id)
                    : null,
            };
            // The entry is added before validation, so a rejected recipe still shows in Entries
            // with its Reason.
            entries.Add(entry);
            ValidateEntry(entry, who);
        }
    }

    private static void ValidateEntry(CraftEntry entry, string who)
    {
        // Validate the single recipe in a throwaway document so the id/name rules run.
        var probe = new CctDocument();
        // The recipe is shared with the probe, not copied, so validation sees exactly what was
        // recorded.
        probe.Recipes.Add(entry.Recipe);
        List<CctDiagnostic> diagnostics = probe.Validate();

        string label = $"{who} recipe '{entry.RecipeId}'";
        foreach (var warning in diagnostics.Where(d => d.Severity == CctSeverity.Warning))
        {
            entry.Warnings.Add(warning.Message);
            Plugin.Logger.LogWarning($"{Tag} {label}: {warning.Message}");
        }

        // An error rejects the recipe only; the rest of the table still installs.
        var errors = diagnostics.Where(d => d.Severity == CctSeverity.Error)
            .Select(d => d.Message).ToList();
        // Checks run in order: validation errors, then an unusable Key, then a duplicate. Only the
        // first failure found becomes the Reason.
        if (errors.Count > 0)
        {
            Reject(entry, label, string.Join(" ", errors));
            return;
        }

        if (entry.Key == null)
        {
            Reject(entry, label, "the Id is not usable");
            return;
        }

        // Ids are tracked per mod, so two mods may both use "bread" because their keys differ.
        if (!idsByMod.TryGetValue(entry.ModId, out HashSet<string> used))
        {
            used = new HashSet<string>(StringComparer.Ordinal);
            idsByMod[entry.ModId] = used;
        }
        // An id is reserved only once a recipe passes the earlier checks. Example: if two tables
        // of mod m both define "bread", the first scanned keeps "m:bread" and the second is
        // rejected.
        if (!used.Add(entry.Key))
        {
            Reject(entry, label,
                $"the Id '{entry.RecipeId}' is already used by another recipe of mod '{entry.ModId}'; "
                + "this one is skipped");
            return;
        }
    }

    /// <summary>
    /// Reject sets State only on rejection; an accepted entry keeps the default State.
    /// </summary>
    private static void Reject(CraftEntry entry, string label, string reason)
    {
        entry.Rejected = true;
        entry.State = CraftState.Failed;
        entry.Reason = reason;
        CLAPI.Errors.Report(new InvalidDataException(reason), $"custom recipe {label}");
    }

    /// <summary>A whole table the bootstrap could not scan (unreadable Xml).</summary>
    internal static void Fail(string who, string reason, Exception exception = null)
    {
        // Internal, so it can be called from outside the scan as well.
        tableErrors.Add($"{who}: {reason}");
        CLAPI.Errors.Report(exception ?? new InvalidDataException(reason),
            $"custom recipe table {who}");
    }

    /// <summary>Xml is a public static string property. Nothing else counts.</summary>
    private static string ReadXml(Type type, string who)
    {
        // Only a public static property with the exact type string is found; an instance,
        // non-public or differently typed Xml fails the table.
        PropertyInfo property = type.GetProperty(XmlProperty,
            BindingFlags.Public | BindingFlags.Static);
        if (property == null || property.PropertyType != typeof(string))
        {
            Fail(who, "it needs a public static string Xml property.", null);
            return null;
        }
        try
        {
            // Static getter, so there is no target object; an exception thrown by the getter is
            // caught below and recorded as a table failure.
            string xml = property.GetValue(null) as string;
            if (xml == null)
                Fail(who, "Xml returned null.", null);
            return xml;
        }
        catch (Exception e)
        {
            Fail(who, $"reading Xml failed: {e.Message}", e);
            return null;
        }
    }
}
