/*
 * Turns a .cai document into a CompiledBehavior and builds node trees from it. Compile validates
 * the document against the catalog of node types below and throws with every diagnostic when an
 * error is found; warnings are logged and the behavior still loads. CompileTree builds one tree's
 * nodes from its root: each .cai type names the node class of that name, ports are read by the
 * names of that class's constructor parameters, and a SubTree node is replaced by the root of the
 * behavior it names. Number and integer ports bound to "{behavior.x}" read the actor's parameter x
 * on every tick.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CradleLoader.AI.Authoring;
using Newtonsoft.Json.Linq;

namespace CradleLoader.AI;

internal static class BehaviorCompiler
{
    private const string BindingPrefix = "{behavior.";

    /// <summary>The node types BuildNode knows, with their ports.</summary>
    private static readonly CaiNodeCatalog Catalog = new CaiNodeCatalog(new[]
    {
        Node("Sequence", CaiNodeKind.Composite),
        Node("Fallback", CaiNodeKind.Composite),
        Node("Reactive", CaiNodeKind.Composite, new CaiPortDescriptor("sequence", "boolean", true)),
        Node("Parallel", CaiNodeKind.Composite,
            new CaiPortDescriptor("success", "string", true) { EnumValues = Enum.GetNames(typeof(ParallelThreshold)) },
            new CaiPortDescriptor("failure", "string", true) { EnumValues = Enum.GetNames(typeof(ParallelThreshold)) }),
        Node("WeightedSelector", CaiNodeKind.Composite, new CaiPortDescriptor("weights", "number[]") { PerChild = true }),
        Node("Inverter", CaiNodeKind.Decorator),
        Node("Succeeder", CaiNodeKind.Decorator),
        Node("TimedDecorator", CaiNodeKind.Decorator, Amount("seconds"), new CaiPortDescriptor("cooldown", "boolean")),
        Node("Repeat", CaiNodeKind.Decorator, new CaiPortDescriptor("count", "integer", true)),
        Node("Chance", CaiNodeKind.Decorator, new CaiPortDescriptor("probability", "number", true) { Minimum = 0, Maximum = 1 }),
        Node("Wait", CaiNodeKind.Action, Amount("seconds")),
        Node("MoveToTarget", CaiNodeKind.Action, Amount("speed"), Amount("stopDistance")),
        Node("AttackTarget", CaiNodeKind.Action, Amount("range"),
            new CaiPortDescriptor("damage", "integer", true) { Minimum = 0 }, Amount("cooldown")),
        Node("CastMagic", CaiNodeKind.Action, new CaiPortDescriptor("magicId", "string", true), new CaiPortDescriptor("waitFinish", "boolean")),
        Node("NativeFindTarget", CaiNodeKind.Action, CaiNodeOrigin.Native),
        Node("NativeMoveTo", CaiNodeKind.Action, CaiNodeOrigin.Native, Amount("stopDistance")),
        Node("NativeAction", CaiNodeKind.Action, CaiNodeOrigin.Native,
            new CaiPortDescriptor("type", "string", true) { EnumValues = Enum.GetNames(typeof(nel.NAI.TYPE)) },
            new CaiPortDescriptor("priority", "integer", true), new CaiPortDescriptor("waitRecovery", "boolean")),
        Node("SubTree", CaiNodeKind.SubTree, new CaiPortDescriptor(CaiValidator.SubTreeBehaviorPort, "string", true)),
    });

    private static CaiNodeDescriptor Node(string type, CaiNodeKind kind, params CaiPortDescriptor[] ports) =>
        Node(type, kind, CaiNodeOrigin.BuiltIn, ports);

    private static CaiNodeDescriptor Node(string type, CaiNodeKind kind, CaiNodeOrigin origin, params CaiPortDescriptor[] ports) =>
        new CaiNodeDescriptor(type, type, kind, ports) { Origin = origin };

    /// <summary>A required number that is never below zero: a duration, a speed or a distance.</summary>
    private static CaiPortDescriptor Amount(string name) => new CaiPortDescriptor(name, "number", true) { Minimum = 0 };

    internal static CompiledBehavior Compile(CaiDocument document)
    {
        var diagnostics = CaiValidator.Validate(document, Catalog);
        // The message lists warnings as well as errors, so the whole report reaches the console.
        if (CaiValidator.HasErrors(diagnostics))
            throw new InvalidDataException("Behavior '" + document?.Id + "' is invalid:\n" + string.Join("\n", diagnostics));
        foreach (var warning in diagnostics)
            Plugin.Logger.LogWarning("[CradleLoader.AI] Behavior '" + document.Id + "': " + warning);

        var defaults = new Dictionary<string, object>(StringComparer.Ordinal);
        var types = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var parameter in document.BehaviorParameters)
        {
            defaults[parameter.Key] = BehaviorValues.FromJson(parameter.Value.Default);
            types[parameter.Key] = parameter.Value.Type;
        }
        // Tree ids are unique once validation has passed.
        var trees = document.Trees.ToDictionary(x => x.Id, StringComparer.Ordinal);
        return new CompiledBehavior(document.Id, document.MainTree, trees, defaults, types,
            CaiValidator.SubTreeReferences(document));
    }

    /// <summary>Builds fresh nodes for a validated tree; node ids get the prefix in front.</summary>
    internal static BehaviorNode CompileTree(CaiTree tree, string idPrefix)
    {
        var nodes = tree.Nodes.ToDictionary(x => x.Id, StringComparer.Ordinal);
        return BuildNode(nodes[tree.Root], nodes, idPrefix);
    }

    private static BehaviorNode BuildNode(CaiNode node, Dictionary<string, CaiNode> nodes, string prefix)
    {
        // The other behavior's root stands in for the SubTree node, with its own ids and types.
        if (node.Type == "SubTree")
            return BehaviorRepository.CreateSubTreeRoot(CaiValidator.SubTreeTarget(node));

        string id = prefix + node.Id;
        var children = node.Children.Select(x => BuildNode(nodes[x], nodes, prefix)).ToList();
        BehaviorNode result = node.Type switch
        {
            "Sequence" => new SequenceNode(id, children),
            "Fallback" => new FallbackNode(id, children),
            "Reactive" => new ReactiveNode(id, children, Flag(node, "sequence")),
            "Parallel" => new ParallelNode(id, children, Threshold(node, "success"), Threshold(node, "failure")),
            "WeightedSelector" => new WeightedSelectorNode(id, children, Weights(node, "weights")),
            "Inverter" => new InverterNode(id, children[0]),
            "Succeeder" => new SucceederNode(id, children[0]),
            "TimedDecorator" => new TimedDecoratorNode(id, children[0], Number(node, "seconds"), Flag(node, "cooldown")),
            "Repeat" => new RepeatNode(id, children[0], Integer(node, "count")),
            "Chance" => new ChanceNode(id, children[0], Number(node, "probability")),
            "Wait" => new WaitNode(id, Number(node, "seconds")),
            "MoveToTarget" => new MoveToTargetNode(id, Number(node, "speed"), Number(node, "stopDistance")),
            "AttackTarget" => new AttackTargetNode(id, Number(node, "range"), Integer(node, "damage"), Number(node, "cooldown")),
            "CastMagic" => new CastMagicNode(id, (string)node.Ports["magicId"], Flag(node, "waitFinish")),
            "NativeFindTarget" => new NativeFindTargetNode(id),
            "NativeMoveTo" => new NativeMoveToNode(id, Number(node, "stopDistance")),
            "NativeAction" => new NativeActionNode(id, Enum.Parse<nel.NAI.TYPE>((string)node.Ports["type"]),
                Integer(node, "priority"), Flag(node, "waitRecovery")),
            _ => throw new InvalidOperationException("Unknown node type '" + node.Type + "'."),
        };
        result.TypeName = node.Type;
        return result;
    }

    /// <summary>An optional boolean port; absent reads false.</summary>
    private static bool Flag(CaiNode node, string port) => node.Ports.TryGetValue(port, out var value) && (bool)value;

    private static ParallelThreshold Threshold(CaiNode node, string port) => Enum.Parse<ParallelThreshold>((string)node.Ports[port]);

    /// <summary>An absent weights port gives null, which weighs every child 1.</summary>
    private static double[] Weights(CaiNode node, string port) =>
        node.Ports.TryGetValue(port, out var value) ? value.Select(x => (double)x).ToArray() : null;

    private static Func<BehaviorContext, double> Number(CaiNode node, string port)
    {
        var value = node.Ports[port];
        if (TryReadBinding(value, out var name))
            return context => Convert.ToDouble(Parameter(context, name), CultureInfo.InvariantCulture);
        double constant = (double)value;
        return _ => constant;
    }

    private static Func<BehaviorContext, int> Integer(CaiNode node, string port)
    {
        var value = node.Ports[port];
        if (TryReadBinding(value, out var name))
            return context => Convert.ToInt32(Parameter(context, name), CultureInfo.InvariantCulture);
        int constant = (int)value;
        return _ => constant;
    }

    /// <summary>A parameter the actor no longer holds reads as null, which converts to 0.</summary>
    private static object Parameter(BehaviorContext context, string name) =>
        context.Parameters.TryGetValue(name, out var value) ? value : null;

    /// <summary>"{behavior.speed}" gives "speed"; the validator has already checked the form.</summary>
    private static bool TryReadBinding(JToken value, out string name)
    {
        name = null;
        if (value.Type != JTokenType.String) return false;
        var text = (string)value;
        if (!text.StartsWith(BindingPrefix, StringComparison.Ordinal) || !text.EndsWith("}", StringComparison.Ordinal)) return false;
        name = text.Substring(BindingPrefix.Length, text.Length - BindingPrefix.Length - 1);
        return true;
    }
}
