/*
 * Links mod packages through their dependency ids, to find packages that need each other in a
 * cycle and to order packages with dependencies first. The constructor copies the packages and
 * indexes them by id with case ignored. DependenciesOf resolves ids against that index, and
 * FindCycles and InstallOrder both walk the graph through it with recursive depth first searches.
 */
using System.Collections.Generic;
using System.Linq;
using CradleLoader.Loader.Packages;

namespace CradleLoader.Preloader;

internal sealed class ModDependencyGraph
{
    private readonly List<ModPackageRecord> packages;
    /// <summary>
    /// A later package with the same id replaces the earlier one, so dependencies resolve to the
    /// later package.
    /// </summary>
    private readonly Dictionary<string, ModPackageRecord> byId = new Dictionary<string, ModPackageRecord>(System.StringComparer.OrdinalIgnoreCase);

    internal ModDependencyGraph(IEnumerable<ModPackageRecord> packages)
    {
        this.packages = packages.ToList();
        foreach (var package in this.packages)
            byId[package.Id] = package;
    }

    /// <summary>
    /// Tarjan's strongly connected components: index is the visit number, and low is the smallest
    /// visit number reachable while still on the stack. A package whose low equals its index closes
    /// a component. Example: A needs B and B needs A. A gets 0, B gets 1, and B sees A on the
    /// stack, so low[B] becomes 0. A then pops B and A as one component, reported as [A, B].
    /// </summary>
    internal List<List<ModPackageRecord>> FindCycles()
    {
        var index = new Dictionary<ModPackageRecord, int>();
        var low = new Dictionary<ModPackageRecord, int>();
        var stack = new Stack<ModPackageRecord>();
        var onStack = new HashSet<ModPackageRecord>();
        var cycles = new List<List<ModPackageRecord>>();
        var next = 0;

        void Visit(ModPackageRecord package)
        {
            index[package] = low[package] = next++;
            stack.Push(package);
            onStack.Add(package);
            foreach (var dependency in DependenciesOf(package))
            {
                if (!index.ContainsKey(dependency))
                {
                    Visit(dependency);
                    low[package] = System.Math.Min(low[package], low[dependency]);
                }
                else if (onStack.Contains(dependency))
                    low[package] = System.Math.Min(low[package], index[dependency]);
            }

            if (low[package] != index[package])
                return;
            var component = new List<ModPackageRecord>();
            ModPackageRecord member;
            // Members are popped down to package, and the component is then rebuilt in the input
            // order. A package that depends on itself forms a component of one and is not
            // reported.
            do
            {
                member = stack.Pop();
                onStack.Remove(member);
                component.Add(member);
            } while (member != package);
            // A one member component is not a cycle.
            if (component.Count > 1)
                cycles.Add(packages.Where(component.Contains).ToList());
        }

        foreach (var package in packages)
        {
            if (!index.ContainsKey(package))
                Visit(package);
        }
        return cycles;
    }

    // Dependencies come before the packages that need them.
    internal List<ModPackageRecord> InstallOrder()
    {
        var order = new List<ModPackageRecord>();
        var visited = new HashSet<ModPackageRecord>();

        void Visit(ModPackageRecord package)
        {
            // A package is marked before its dependencies are visited, so cycles end. For A
            // needing B and B needing A, visiting A adds B first and then A, giving [B, A].
            if (!visited.Add(package))
                return;
            foreach (var dependency in DependenciesOf(package))
                Visit(dependency);
            order.Add(package);
        }

        // Packages with no dependency link between them keep their input order.
        foreach (var package in packages)
            Visit(package);
        return order;
    }

    /// <summary>
    /// Ids that no package has are left out, so a dependency on an absent package has no effect on
    /// ordering or cycles.
    /// </summary>
    private IEnumerable<ModPackageRecord> DependenciesOf(ModPackageRecord package)
    {
        foreach (var dependency in package.Dependencies)
        {
            if (byId.TryGetValue(dependency.Id, out var other))
                yield return other;
        }
    }
}
