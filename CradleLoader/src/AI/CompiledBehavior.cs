/*
 * Holds a compiled behavior: named trees, the main tree's name, parameter defaults and types, and
 * the ids it references. CreateRoot compiles a new root node on every call.
 */
using System.Collections.Generic;
using m2d;
using CradleLoader.AI.Actors;
using CradleLoader.AI.Authoring;
using CradleLoader.AI.Impl;
using CradleLoader.Content;
using CradleLoader.Handlers;

namespace CradleLoader.AI;

internal sealed class CompiledBehavior
{
    internal CompiledBehavior(string id, string mainTree, Dictionary<string, CaiTree> trees,
                              Dictionary<string, object> defaults, Dictionary<string, string> parameterTypes,
                              IReadOnlyList<string> references)
    {
        Id = id; MainTree = mainTree; Trees = trees; Defaults = defaults; ParameterTypes = parameterTypes;
        References = references;
    }
    internal string Id { get; }
    internal string MainTree { get; }
    internal Dictionary<string, CaiTree> Trees { get; }
    internal Dictionary<string, object> Defaults { get; }
    internal Dictionary<string, string> ParameterTypes { get; }
    internal IReadOnlyList<string> References { get; }
    /// <summary>
    /// When expanded is true, the compiler gets the prefix id plus a slash, for example "x" gives
    /// "x/". Otherwise it gets an empty prefix. If MainTree is not a key in Trees, the lookup
    /// throws.
    /// </summary>
    internal BehaviorNode CreateRoot(bool expanded) =>
        BehaviorRepository.WithCreating(Id, () => BehaviorCompiler.CompileTree(Trees[MainTree], expanded ? Id + "/" : ""));
}
