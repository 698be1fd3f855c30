/*
 * Holds compiled behavior trees by id, loads them from .cai files and embedded resources, and
 * builds per-actor runtimes from them. LoadFile compiles first and only then replaces what its
 * file published. A path-to-id map lets a renamed id drop its old entry and stops two files from
 * claiming one id. Afterwards, every tree that reaches the loaded one through SubTrees is
 * reloaded. TryCreate merges parameter defaults across the whole SubTree graph, with a tree's own
 * defaults winning. SubTree cycles are reported after a scan, and rejected during parameter
 * collection and SubTree construction.
 */
using System.Linq;

namespace CradleLoader.AI;
using Content;

/// Immutable behavior-tree definitions and their native .cai loaders.
internal static class BehaviorRepository
{
    /// <summary>
    /// Ids compare ordinally, so ids differing only in case are separate trees.
    /// </summary>
    private static readonly ContentCatalog<string, CompiledBehavior> Behaviors =
        new ContentCatalog<string, CompiledBehavior>(System.StringComparer.Ordinal,
            ContentConflictPolicy.ThrowImmediately);
    /// <summary>
    /// Maps each .cai path to the id it last published. Paths compare without case, unlike ids.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> SourceIds =
        new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ids whose SubTree nodes are under construction, innermost last. WithCreating pushes and pops
    /// it.
    /// </summary>
    private static readonly System.Collections.Generic.List<string> Creating =
        new System.Collections.Generic.List<string>();

    internal static bool TryCreate(string behaviorId, AIActor actor,
        System.Collections.Generic.IReadOnlyDictionary<string, object> overrides,
        out BehaviorRuntime runtime)
    {
        runtime = null;
        try
        {
            if (!Behaviors.TryGet(behaviorId, out var behavior)) { return false; }
            var resolved = ResolveParameters(behavior);
            var defaults = resolved.Values;
            var types = resolved.TypeNames;
            // The defaults are copied, so overrides never change them. One bad override fails the
            // whole call: a blank key, a key declared nowhere in the SubTree graph, or a value not
            // matching its declared type.
            var values = new System.Collections.Generic.Dictionary<string, object>(defaults,
                System.StringComparer.Ordinal);
            if (overrides != null)
            {
                foreach (var item in overrides)
                {
                    if (string.IsNullOrWhiteSpace(item.Key) ||
                        !types.TryGetValue(item.Key, out var typeName) ||
                        !BehaviorValues.Matches(typeName, item.Value)) { return false; }
                    values[item.Key] = item.Value;
                }
            }
            runtime = new BehaviorRuntime(behavior, actor, values, types, defaults);
            return true;
        }
        catch (System.Exception ex)
        {
            // A SubTree cycle or missing reference found while collecting parameters lands here,
            // is reported, and gives false.
            runtime = null;
            CLAPI.Errors.Report(ex, "Creating behavior '" + behaviorId + "'");
            return false;
        }
    }

    /// Reads a .cai file and atomically publishes the complete behavior tree.
    /// The previous published version remains untouched if parsing or compilation fails.
    internal static string LoadFile(string path)
    {
        try
        {
            var compiled = BehaviorCompiler.Compile(CradleLoader.AI.Authoring.CaiJson.Load(System.IO.Path.GetFullPath(path)));
            // Reject duplicate ownership before the first insertion: a registry conflict must not erase
            // an unrelated tree or orphan source mapping.
            if (IsOwnedByAnotherFile(compiled.Id, path)) { throw new System.InvalidOperationException("Behavior id '" + compiled.Id + "' is already defined by another file in this layer."); }
            Behaviors.TryRegister(compiled.Id, compiled, path);
            // If this file used to publish a different id, that id is removed, so renaming a tree
            // in its file leaves no stale entry.
            if (SourceIds.TryGetValue(path, out var oldId) && oldId != compiled.Id) { Behaviors.Remove(oldId); }
            // The mapping is recorded only after registration has returned.
            SourceIds[path] = compiled.Id;
            // DependentsOf includes the id itself. Every tree that uses it, directly or through
            // other SubTrees, is passed to ReloadBehavior.
            foreach (var dependentId in DependentsOf(compiled.Id)) { AIActorRegistry.ReloadBehavior(dependentId); }
            return null;
        }
        catch (System.Exception ex)
        {
            CLAPI.Errors.Report(ex, "Loading .cai '" + path + "'");
            // The error is both reported and returned as the message the caller shows.
            return ex.Message;
        }
    }

    /// <summary>
    /// The case-insensitive path comparison means the same file under different casing counts as
    /// its own owner.
    /// </summary>
    private static bool IsOwnedByAnotherFile(string behaviorId, string path) =>
        SourceIds.Any(x => x.Value == behaviorId && !string.Equals(x.Key, path,
            System.StringComparison.OrdinalIgnoreCase));

    /// Loads every behavior file embedded in a loader assembly as a .cai resource.
    internal static System.Collections.Generic.List<string> LoadEmbedded(System.Reflection.Assembly assembly)
    {
        var ids = new System.Collections.Generic.List<string>();
        foreach (string name in assembly.GetManifestResourceNames())
        {
            if (!name.EndsWith(".cai", System.StringComparison.OrdinalIgnoreCase)) { continue; }
            try
            {
                using (var stream = assembly.GetManifestResourceStream(name))
                {
                    if (stream == null) { continue; }
                    using (var reader = new System.IO.StreamReader(stream))
                    {
                        var compiled = BehaviorCompiler.Compile(CradleLoader.AI.Authoring.CaiJson.Parse(reader.ReadToEnd()));
                        // Embedded trees are not entered in SourceIds. A conflict raised here is
                        // reported through the callback, labelled with the resource name.
                        Behaviors.TryRegister(compiled.Id, compiled, assembly.FullName, message =>
                            CLAPI.Errors.Report(new System.InvalidOperationException(message),
                                "Loading embedded .cai '" + name + "'"));
                        ids.Add(compiled.Id);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A bad resource is reported and skipped, and the loop goes on with the others.
                CLAPI.Errors.Report(ex, "Loading embedded .cai '" + name + "'");
            }
        }
        return ids;
    }

    internal static bool Contains(string behaviorId) => Behaviors.TryGet(behaviorId, out _);

    /// SubTree reference graphs are configuration, not a spawn-time feature. Detect both unloadable
    /// targets and recursive graphs as soon as the complete loader layer has been scanned; a cycle is
    /// also rejected at the first actual SubTree instantiation.
    internal static void CheckReferences()
    {
        // The same cycle is found from each of its members, so it is keyed by its sorted distinct
        // ids joined with commas and reported once. For example, A -> B -> A seen from A and from
        // B both give 'A,B'.
        var reportedCycles = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        foreach (var behavior in Behaviors.Snapshot.Values)
        {
            foreach (var target in behavior.References)
            {
                if (!Behaviors.TryGet(target, out _))
                {
                    ReportReference("Behavior '" + behavior.Id + "' references behavior '" + target + "', which is not loaded.");
                } else {
                    // FindLoopBack gets the target, this behavior's id and ReferencesOf as the
                    // edge source. A non-null result is treated as a cycle.
                    var loop = CradleLoader.AI.Authoring.CaiValidator.FindLoopBack(target, behavior.Id, id => ReferencesOf(id));
                    if (loop != null)
                    {
                        var normalized = string.Join(",", loop.Distinct().OrderBy(x => x, System.StringComparer.Ordinal));
                            if (reportedCycles.Add(normalized))
                            {
                                ReportReference("SubTree reference cycle: " + behavior.Id + " -> " +
                                    string.Join(" -> ", loop) + ".");
                            }
                    }
                }
            }
        }
    }
    private static void ReportReference(string message) =>
        CLAPI.Errors.Report(new System.InvalidOperationException(message),
            "Checking AI behavior references");

    /// Borrowed graph edges for reference validation; returned definitions are never mutated.
    private static System.Collections.Generic.IReadOnlyList<string> ReferencesOf(string behaviorId)
    {
        // Returns null for an id that is not loaded.
        return Behaviors.TryGet(behaviorId, out var behavior) ? behavior.References : null;
    }

    /// Shared immutable SubTree root; parameters and the state stack remain per actor.
    internal static BehaviorNode CreateSubTreeRoot(string behaviorId)
    {
        if (!Behaviors.TryGet(behaviorId, out var behavior))
        { throw new System.InvalidOperationException("SubTree references behavior '" + behaviorId + "', which is not loaded."); }
        return behavior.CreateRoot(true);
    }

    /// Instance-construction guard used while a SubTree node is being built for a specific instance.
    internal static BehaviorNode WithCreating(string behaviorId, System.Func<BehaviorNode> create)
    {
        // An id already on the stack means the SubTree would contain itself. With stack [A, B] and
        // id A, the error reads 'A -> B -> A'.
        if (Creating.Contains(behaviorId)) { throw CycleError(Creating, behaviorId); }
        Creating.Add(behaviorId);
        try { return create(); }
        finally { Creating.RemoveAt(Creating.Count - 1); }
    }

    private static (System.Collections.Generic.Dictionary<string, object> Values,
        System.Collections.Generic.Dictionary<string, string> TypeNames) ResolveParameters(CompiledBehavior behavior)
    {
        var inherited = CollectParameters(behavior, new System.Collections.Generic.List<string>());
        return (inherited.ToDictionary(x => x.Key, x => x.Value.Value, System.StringComparer.Ordinal),
            inherited.ToDictionary(x => x.Key, x => x.Value.TypeName, System.StringComparer.Ordinal));
    }

    private static System.Collections.Generic.Dictionary<string, (string TypeName, object Value)>
        CollectParameters(CompiledBehavior behavior, System.Collections.Generic.List<string> path)
    {
        // The same cycle guard as WithCreating, applied to the path of trees whose parameters are
        // being collected.
        if (path.Contains(behavior.Id)) { throw CycleError(path, behavior.Id); }
        path.Add(behavior.Id);
        var result = new System.Collections.Generic.Dictionary<string, (string, object)>(System.StringComparer.Ordinal);
        // Referenced trees merge first, and among them the earliest reference wins. With SubTrees
        // X (speed 1) and Y (speed 3) in that order, speed is 1. If the tree declares speed 2
        // itself, the loop below makes it 2.
        foreach (var reference in behavior.References)
        {
            if (!Behaviors.TryGet(reference, out var target))
            { throw new System.InvalidOperationException("SubTree in '" + behavior.Id + "' references behavior '" + reference + "', which is not loaded."); }
            foreach (var pair in CollectParameters(target, path))
            {
                if (!result.ContainsKey(pair.Key)) { result.Add(pair.Key, pair.Value); }
            }
        }
        // Popping before the tree's own parameters means a tree reached through two separate
        // branches is not mistaken for a cycle.
        path.RemoveAt(path.Count - 1);
        foreach (var parameter in behavior.ParameterTypes.Keys)
        {
            result[parameter] = (behavior.ParameterTypes[parameter], behavior.Defaults[parameter]);
        }
        return result;
    }

    private static System.InvalidOperationException CycleError(System.Collections.Generic.IReadOnlyList<string> path, string id)
    {
        // IndexOf finds where the loop starts, so unrelated ancestors stay out of the message.
        int start = path.Count == 0 ? 0 : path.ToList().IndexOf(id);
        return new System.InvalidOperationException("SubTree reference cycle: " +
            string.Join(" -> ", path.Skip(start)) + " -> " + id + ".");
    }

    /// <summary>
    /// Repeats full scans, adding every tree that references anything already listed, until a pass
    /// adds nothing. If C uses B and B uses A, loading A yields [A, B, C]. Listed ids are skipped,
    /// so cycles end too.
    /// </summary>
    private static System.Collections.Generic.List<string> DependentsOf(string id)
    {
        var result = new System.Collections.Generic.List<string> { id };
        bool grew = true;
        while (grew)
        {
            grew = false;
            foreach (var behavior in Behaviors.Snapshot)
            {
                if (result.Contains(behavior.Key)) { continue; }
                if (behavior.Value.References.Any(x => result.Contains(x)))
                {
                    result.Add(behavior.Key);
                    grew = true;
                }
            }
        }
        return result;
    }
}
