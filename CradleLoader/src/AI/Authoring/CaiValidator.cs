/*
 * Validates a behavior document in stages and appends every finding to one shared list instead of
 * stopping at the first problem. Validate runs schema checks first, then per-tree checks, which
 * also build the map of tree ids. That map feeds the SubTree reference checks, which come before
 * the behavior parameter and editor layout checks. Node types and ports are checked only when a
 * catalog is given. SubTree targets are looked up and followed for loops only when a resolver is
 * given. The SubTree and loop helpers are public and also work on their own.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CradleLoader.AI.Authoring
{
    /// <summary>
    /// Validates a .cai behavior document.
    /// </summary>
    public static class CaiValidator
    {
        /// <summary>
        /// Compared with a strict greater-than against the document's tree count, so exactly 256
        /// trees pass and 257 report CAI0007.
        /// </summary>
        public const int MaxTrees = 256;
        /// <summary>
        /// Counts nodes summed over all trees that have an id, including nodes whose own id is
        /// blank, so the limit is document-wide rather than per tree.
        /// </summary>
        public const int MaxNodes = 10000;

        /// <summary>
        /// The port that names the behavior a SubTree node runs.
        /// </summary>
        public const string SubTreeBehaviorPort = "behavior";

        /// <summary>
        /// Validates a document and returns every diagnostic found.
        /// </summary>
        /// <param name="catalog">When provided, every node type and port is checked against the catalog.</param>
        /// <param name="resolveBehavior">
        /// How a SubTree node's target behavior id turns into another behavior's
        /// document. Without it, references are only checked for being set and
        /// for not naming this behavior.
        /// </param>
        public static IReadOnlyList<CaiDiagnostic> Validate(
            CaiDocument document,
            CaiNodeCatalog? catalog = null,
            Func<string, CaiDocument?>? resolveBehavior = null)
        {
            var result = new List<CaiDiagnostic>();

            // A null document yields a single error and returns at once, because none of the later
            // stages guard against a null document.
            if (document == null)
            {
                result.Add(Error("CAI0001", "The .cai document is null."));
                return result;
            }

            // Stages only append, so one document can report many codes at once. ValidateTrees
            // must run before ValidateSubTrees because only trees kept in its map are walked for
            // SubTree references.
            ValidateSchema(document, result);
            var trees = ValidateTrees(document, catalog, result);
            ValidateSubTrees(document, trees, resolveBehavior, result);
            ValidateParameters(document.BehaviorParameters, result);
            ValidateEditor(document, result);

            return result;
        }

        /// <summary>
        /// Warnings never count, so a list holding only warnings, or an empty list, returns false.
        /// </summary>
        public static bool HasErrors(IEnumerable<CaiDiagnostic> diagnostics)
        {
            return diagnostics.Any(x => x.Severity == CaiDiagnosticSeverity.Error);
        }

        private static void ValidateSchema(CaiDocument document, List<CaiDiagnostic> result)
        {
            // The comparison is ordinal, so a different letter case or a null format both fail.
            if (!string.Equals(document.Format, "cl.ai.behavior", StringComparison.Ordinal))
                result.Add(Error("CAI0002", "format must be 'cl.ai.behavior'."));

            if (document.Version != 1)
                result.Add(Error("CAI0003", $"Unsupported .cai version {document.Version}."));

            if (string.IsNullOrWhiteSpace(document.Id))
                result.Add(Error("CAI0004", "Behavior id is required."));

            if (string.IsNullOrWhiteSpace(document.MainTree))
                result.Add(Error("CAI0005", "mainTree is required."));

            // Any import entry at all is an error, whatever it contains.
            if (document.Imports.Count > 0)
                result.Add(Error("CAI0006", "imports are no longer supported. Use a SubTree node with the other behavior's id."));

            // Too many trees is reported, but every tree is still validated afterwards.
            if (document.Trees.Count > MaxTrees)
                result.Add(Error("CAI0007", $"At most {MaxTrees} trees are allowed."));
        }

        private static CaiDiagnostic Error(string code, string message, string? tree = null, string? node = null)
        {
            return new CaiDiagnostic(code, CaiDiagnosticSeverity.Error, message, tree, node);
        }

        private static CaiDiagnostic Warning(string code, string message, string? tree = null, string? node = null)
        {
            return new CaiDiagnostic(code, CaiDiagnosticSeverity.Warning, message, tree, node);
        }

        private static void ValidateEditor(CaiDocument document, List<CaiDiagnostic> result)
        {
            // Gathers node ids from every tree, so a layout entry is fine as long as some tree
            // holds that node.
            var nodeIds = new HashSet<string>(
                document.Trees.SelectMany(x => x.Nodes).Select(x => x.Id),
                StringComparer.Ordinal);
            foreach (var entry in document.Editor.Nodes)
            {
                // Stale layout entries are only warnings, so they never make HasErrors true.
                if (!nodeIds.Contains(entry.Key))
                    result.Add(new CaiDiagnostic("CAI0901", CaiDiagnosticSeverity.Warning,
                        $"Editor layout references unknown node '{entry.Key}'.", null, entry.Key));
            }

            var zoom = document.Editor.Viewport.Zoom;
            // The NaN and infinity tests are needed because NaN fails every comparison and
            // positive infinity is not at or below zero, so neither would be caught by the last
            // test alone.
            if (double.IsNaN(zoom) || double.IsInfinity(zoom) || zoom <= 0f)
                result.Add(new CaiDiagnostic("CAI0902", CaiDiagnosticSeverity.Warning,
                    "Editor zoom is invalid and will be ignored.", null, null));
        }

        private static void ValidateParameters(Dictionary<string, CaiBehaviorParameter> parameters, List<CaiDiagnostic> result)
        {
            foreach (var entry in parameters)
            {
                // A blank key is reported but its entry still goes through the type and default
                // checks.
                if (string.IsNullOrWhiteSpace(entry.Key))
                    result.Add(Error("CAI0401", "Behavior parameter key is required."));

                var parameter = entry.Value;
                // A null parameter gets an empty type, which takes the unsupported-type branch
                // rather than throwing.
                var type = parameter?.Type ?? string.Empty;
                if (type != "string" && type != "boolean" && type != "integer" && type != "number")
                    result.Add(Error("CAI0402", $"Behavior parameter '{entry.Key}' has unsupported type '{type}'."));
                else if (parameter == null || parameter.Default == null || !ScalarMatches(type, parameter.Default))
                    result.Add(Error("CAI0403", $"Behavior parameter '{entry.Key}' default does not match type '{type}'."));
            }
        }

        // How a port is allowed to bind to a behavior parameter.
        private static void ValidatePortValue(
            CaiTree tree,
            CaiNode node,
            CaiPortDescriptor port,
            JToken value,
            Dictionary<string, CaiBehaviorParameter> parameters,
            List<CaiDiagnostic> result)
        {
            // Bindings are tested before enum, array and scalar rules. A binding on an enum port
            // reports CAI0221 rather than an enum mismatch. A binding such as "{behavior.speed}"
            // passes only on a numeric non-enum port, and only when speed is declared as number or
            // integer.
            if (TryReadBinding(value, out var binding))
            {
                if (port.EnumValues.Count > 0 || (port.Type != "number" && port.Type != "integer"))
                    result.Add(Error("CAI0221", $"Port '{port.Name}' ({port.Type}) cannot use a behavior binding; only number and integer ports can.", tree.Id, node.Id));
                else if (!parameters.TryGetValue(binding, out var parameter) || parameter == null)
                    result.Add(Error("CAI0221", $"Port '{port.Name}' is bound to '{binding}', which is not declared in behaviorAttributes.", tree.Id, node.Id));
                else if (parameter.Type != "number" && parameter.Type != "integer")
                    result.Add(Error("CAI0221", $"Port '{port.Name}' is bound to '{binding}', a {parameter.Type} parameter; it must be number or integer.", tree.Id, node.Id));
                // A bound value is a string token, so there is no number here to range-check.
                return;
            }

            if (port.EnumValues.Count > 0)
            {
                // Only string tokens can match an enum, so the number 2 is rejected even when "2"
                // is in EnumValues.
                var text = value.Type == JTokenType.String ? (string?)value : null;
                if (text == null || !port.EnumValues.Contains(text))
                    result.Add(Error("CAI0218", $"Port '{port.Name}' must be one of {string.Join(", ", port.EnumValues)}.", tree.Id, node.Id));
                return;
            }

            // Any port type ending in "[]" is checked as an array of numbers, whatever the element
            // type in front of it.
            if (port.Type.EndsWith("[]", StringComparison.Ordinal))
            {
                ValidateNumberArray(tree, node, port, value, result);
                return;
            }

            // Longer binding strings were already handled above, so the only binding-shaped text
            // that reaches here is "{behavior.}" itself. PortMatches rejects it, so it reports
            // CAI0216 even on a string port.
            if (!PortMatches(port.Type, value))
            {
                result.Add(Error("CAI0216", $"Port '{port.Name}' must be {port.Type} or a behavior binding.", tree.Id, node.Id));
                return;
            }

            // Both bounds are inclusive and a breach is only a warning. With Minimum 0 and Maximum
            // 1, the value 1 passes and 1.5 gives CAI0217.
            if (value.Type == JTokenType.Integer || value.Type == JTokenType.Float)
            {
                var number = (double)value;
                if ((port.Minimum.HasValue && number < port.Minimum.Value) ||
                    (port.Maximum.HasValue && number > port.Maximum.Value))
                    result.Add(new CaiDiagnostic("CAI0217", CaiDiagnosticSeverity.Warning,
                        $"Port '{port.Name}' value {number} is outside the allowed range.", tree.Id, node.Id));
            }
        }

        private static void ValidateNumberArray(CaiTree tree, CaiNode node, CaiPortDescriptor port, JToken value, List<CaiDiagnostic> result)
        {
            // The value must be a JArray holding only integer or float tokens. An empty array
            // passes this test.
            if (!(value is JArray array) || array.Any(x => x.Type != JTokenType.Integer && x.Type != JTokenType.Float))
            {
                result.Add(Error("CAI0216", $"Port '{port.Name}' must be an array of numbers.", tree.Id, node.Id));
                return;
            }

            // With three children and the array [1,2], this reports CAI0219 and stops, so the
            // entries are not checked.
            if (port.PerChild && array.Count != node.Children.Count)
            {
                result.Add(Error("CAI0219", $"Port '{port.Name}' has {array.Count} entries but the node has {node.Children.Count} children.", tree.Id, node.Id));
                return;
            }

            // A per-child list that adds up to nothing has no child to pick.
            var total = 0.0;
            foreach (var item in array)
            {
                var number = (double)item;
                // Stops at the first negative, NaN or infinite entry, so one array reports CAI0220
                // at most once from this loop.
                if (double.IsNaN(number) || double.IsInfinity(number) || number < 0f)
                {
                    result.Add(Error("CAI0220", $"Port '{port.Name}' entries must be finite numbers >= 0.", tree.Id, node.Id));
                    return;
                }

                total += number;
            }

            // [0,0,0] on a per-child port totals 0 and fails, while [0,2,0] passes. An empty array
            // is skipped by the Count test, and it can only get here on a per-child port when the
            // node has no children.
            if (port.PerChild && array.Count > 0 && total <= 0d)
                result.Add(Error("CAI0220", $"Port '{port.Name}' has no positive entry; at least one weight must be above 0.", tree.Id, node.Id));
        }

        /// <summary>
        /// Accepts only a string token that starts with "{behavior.", ends with "}" and has at
        /// least one character between them, and outputs that middle text untrimmed. So "{behavior.
        /// }" yields a single space and "{behavior.}" is rejected.
        /// </summary>
        private static bool TryReadBinding(JToken? value, out string name)
        {
            name = null!;
            if (value == null || value.Type != JTokenType.String)
                return false;

            var text = (string)value;
            if (text == null || !text.StartsWith("{behavior.", StringComparison.Ordinal) ||
                !text.EndsWith("}", StringComparison.Ordinal) || text.Length <= "{behavior.}".Length)
                return false;

            // The prefix is 10 characters. For "{behavior.speed}", which is 16 long, Substring(10,
            // 16 - 10 - 1 = 5) gives "speed".
            name = text.Substring("{behavior.".Length, text.Length - "{behavior.".Length - 1);
            return true;
        }

        private static bool PortMatches(string type, JToken value)
        {
            if (value != null && value.Type == JTokenType.String)
            {
                var text = (string)value;
                if (text != null && text.StartsWith("{behavior.", StringComparison.Ordinal) && text.EndsWith("}", StringComparison.Ordinal))
                    return text.Length > "{behavior.}".Length;
            }

            return ScalarMatches(type, value);
        }

        private static bool ScalarMatches(string type, JToken value)
        {
            // Unrecognized type names match any value, null included, so ports with other scalar
            // types are never rejected here. Parameter types are filtered to the four names before
            // this is reached.
            return type switch
            {
                "string" => value != null && value.Type == JTokenType.String,
                "boolean" => value != null && value.Type == JTokenType.Boolean,
                "integer" => value != null && value.Type == JTokenType.Integer,
                "number" => value != null && (value.Type == JTokenType.Integer || value.Type == JTokenType.Float),
                _ => true
            };
        }

        /// <summary>
        /// The behavior a SubTree node runs, or null when it is not set.
        /// </summary>
        public static string? SubTreeTarget(CaiNode node)
        {
            // A present but non-string value, such as a number, counts as unset and gives null.
            return node.Ports.TryGetValue(SubTreeBehaviorPort, out var value) && value != null && value.Type == JTokenType.String
                ? (string)value
                : null;
        }

        /// <summary>
        /// The distinct behaviors a document's SubTree nodes point at, leaving
        /// out those that are not set.
        /// </summary>
        public static IReadOnlyList<string> SubTreeReferences(CaiDocument document)
        {
            // Reads every tree in the document, including trees that ValidateTrees left out of its
            // map for a blank or duplicate id. Results keep first-seen order and have ordinal
            // duplicates removed.
            return document.Trees
                .SelectMany(t => t.Nodes)
                .Where(n => n.Type == "SubTree")
                .Select(SubTreeTarget)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id!)
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// The path of references that leads from start back to home, or null
        /// where none does.
        /// </summary>
        public static IReadOnlyList<string>? FindLoopBack(
            string start,
            string home,
            Func<string, IEnumerable<string>?> referencesOf)
        {
            // Depth-first search. visited stops a behavior from being expanded twice, so shared
            // references and loops that never pass through home still end. path holds the current
            // chain from start.
            var visited = new HashSet<string>(StringComparer.Ordinal);
            var path = new List<string>();

            bool Visit(string id)
            {
                path.Add(id);
                // Home is tested before visited, so reaching it always ends the search. If home is
                // A and B refers to A, then FindLoopBack(B, A, ...) returns [B, A]. A start equal
                // to home returns [home] at once.
                if (string.Equals(id, home, StringComparison.Ordinal))
                    return true;

                if (visited.Add(id))
                {
                    // A null result means the behavior's references are unknown, and it is treated
                    // as a dead end.
                    var references = referencesOf(id);
                    if (references != null)
                    {
                        foreach (var next in references)
                            if (Visit(next))
                                return true;
                    }
                }

                // Popping on a failed branch keeps path equal to the chain currently being
                // explored, so a successful return holds only the loop.
                path.RemoveAt(path.Count - 1);
                return false;
            }

            return Visit(start) ? path : null;
        }

        /// <summary>
        /// Checks the SubTree references themselves: that each names a behavior
        /// other than this one, that the behavior can be found, and that
        /// following them never comes back around.
        /// </summary>
        private static void ValidateSubTrees(
            CaiDocument document,
            Dictionary<string, CaiTree> trees,
            Func<string, CaiDocument?>? resolveBehavior,
            List<CaiDiagnostic> result)
        {
            // Walks only the trees kept in the map, so SubTree nodes in a blank-id or duplicate
            // tree are not checked here.
            foreach (var tree in trees.Values)
            {
                foreach (var node in tree.Nodes.Where(x => x.Type == "SubTree"))
                {
                    var target = SubTreeTarget(node);
                    if (string.IsNullOrWhiteSpace(target))
                    {
                        result.Add(Error("CAI0301", "SubTree.behavior must be a behavior id.", tree.Id, node.Id));
                        continue;
                    }

                    // Self-reference is caught here, which also keeps FindLoopBack from starting
                    // at home.
                    if (string.Equals(target, document.Id, StringComparison.Ordinal))
                    {
                        result.Add(Error("CAI0304", $"SubTree cannot run its own behavior '{target}'.", tree.Id, node.Id));
                        continue;
                    }

                    // Without a resolver, checking ends at the target being set and not naming
                    // this behavior.
                    if (resolveBehavior == null)
                        continue;

                    // A behavior that cannot be resolved may come from another
                    // mod, so it is only a warning.
                    if (resolveBehavior(target) == null)
                    {
                        result.Add(Warning("CAI0302",
                            $"Behavior '{target}' is not in this project or the built-in behaviors; another mod has to provide it.",
                            tree.Id, node.Id));
                        continue;
                    }

                    // For this behavior's own id, the lambda uses the references of the document
                    // being validated rather than whatever resolveBehavior returns for that id.
                    // Each SubTree node runs its own search, so one loop is reported once for
                    // every node that leads into it.
                    var cycle = FindLoopBack(target, document.Id, id =>
                        string.Equals(id, document.Id, StringComparison.Ordinal)
                            ? SubTreeReferences(document)
                            : resolveBehavior(id) is { } other
                                ? SubTreeReferences(other)
                                : null);

                    // The message puts this behavior's id in front of the returned path. For the
                    // B-to-A case above it reads "A -> B -> A".
                    if (cycle != null)
                        result.Add(Error("CAI0303",
                            $"SubTree references loop back to this behavior: {document.Id} -> {string.Join(" -> ", cycle)}.",
                            tree.Id, node.Id));
                }
            }
        }

        private static Dictionary<string, CaiTree> ValidateTrees(CaiDocument document, CaiNodeCatalog? catalog, List<CaiDiagnostic> result)
        {
            // trees keeps the first tree seen for each id. allNodeIds makes node ids unique across
            // the whole document, not just within one tree.
            var trees = new Dictionary<string, CaiTree>(StringComparer.Ordinal);
            var allNodeIds = new HashSet<string>(StringComparer.Ordinal);
            var nodeCount = 0;

            foreach (var tree in document.Trees)
            {
                if (string.IsNullOrWhiteSpace(tree.Id))
                {
                    result.Add(Error("CAI0101", "Tree id is required."));
                    // A blank-id tree is skipped entirely: its nodes are neither counted nor
                    // validated.
                    continue;
                }

                // A duplicate tree is still counted and validated below, but it stays out of the
                // returned map.
                if (trees.ContainsKey(tree.Id))
                    result.Add(Error("CAI0102", $"Duplicate tree id '{tree.Id}'.", tree.Id));
                else
                    trees.Add(tree.Id, tree);

                nodeCount += tree.Nodes.Count;
                // A node id repeated inside one tree reports CAI0010 here and also CAI0202 from
                // CollectNodes.
                foreach (var node in tree.Nodes.Where(x => !string.IsNullOrWhiteSpace(x.Id) && !allNodeIds.Add(x.Id)))
                    result.Add(Error("CAI0010", $"Node id '{node.Id}' is duplicated across trees.", tree.Id, node.Id));

                ValidateTree(tree, catalog, document.BehaviorParameters, result);
            }

            if (nodeCount > MaxNodes)
                result.Add(Error("CAI0008", $"At most {MaxNodes} nodes are allowed."));

            // A null mainTree is skipped here because CAI0005 already covers it. A whitespace-only
            // name still reports CAI0009, since blank-id trees never enter the map.
            if (document.MainTree != null && !trees.ContainsKey(document.MainTree))
                result.Add(Error("CAI0009", $"mainTree '{document.MainTree}' does not exist."));

            return trees;
        }

        private static void ValidateTree(
            CaiTree tree,
            CaiNodeCatalog? catalog,
            Dictionary<string, CaiBehaviorParameter> parameters,
            List<CaiDiagnostic> result)
        {
            // The map holds only the first node for each non-blank id, so later duplicates get no
            // type, port or child checks.
            var nodes = CollectNodes(tree, result);
            if (string.IsNullOrWhiteSpace(tree.Root) || !nodes.ContainsKey(tree.Root))
                result.Add(Error("CAI0204", $"Root node '{tree.Root}' does not exist.", tree.Id));

            // Maps each child id to the first node that listed it. ValidateChildren fills it for
            // all nodes before the root and reachability checks below read it.
            var parents = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var node in nodes.Values)
            {
                var descriptor = ResolveDescriptor(tree, node, catalog, result);
                if (descriptor != null)
                    ValidateAgainstDescriptor(tree, node, descriptor, parameters, result);

                ValidateChildren(tree, node, nodes, parents, result);
            }

            if (tree.Root != null && nodes.ContainsKey(tree.Root) && parents.ContainsKey(tree.Root))
                result.Add(Error("CAI0213", "Root node cannot have a parent.", tree.Id, tree.Root));

            // Only nodes with no parent at all are reported. In a detached chain X -> Y, only X
            // gets CAI0214.
            foreach (var node in nodes.Keys.Where(id => id != tree.Root && !parents.ContainsKey(id)))
                result.Add(Error("CAI0214", $"Node '{node}' is not reachable from the root.", tree.Id, node));

            // ChildrenOf gives no children for ids missing from the map, such as references to
            // nodes that do not exist.
            if (CaiGraph.TryFindCycle(nodes.Keys, id => ChildrenOf(nodes, id), out var cycleNode))
                result.Add(Error("CAI0215", "The tree contains a cycle.", tree.Id, cycleNode));
        }

        private static Dictionary<string, CaiNode> CollectNodes(CaiTree tree, List<CaiDiagnostic> result)
        {
            var nodes = new Dictionary<string, CaiNode>(StringComparer.Ordinal);
            foreach (var node in tree.Nodes)
            {
                if (string.IsNullOrWhiteSpace(node.Id))
                {
                    result.Add(Error("CAI0201", "Node id is required.", tree.Id));
                    continue;
                }

                if (nodes.ContainsKey(node.Id))
                    result.Add(Error("CAI0202", $"Duplicate node id '{node.Id}'.", tree.Id, node.Id));
                else
                    nodes.Add(node.Id, node);

                // The type check also runs for duplicate ids, so a duplicate with no type reports
                // both CAI0202 and CAI0203.
                if (string.IsNullOrWhiteSpace(node.Type))
                    result.Add(Error("CAI0203", "Node type is required.", tree.Id, node.Id));
            }

            return nodes;
        }

        private static CaiNodeDescriptor? ResolveDescriptor(CaiTree tree, CaiNode node, CaiNodeCatalog? catalog, List<CaiDiagnostic> result)
        {
            // Without a catalog there is no descriptor, so child-count and port rules are skipped
            // for every node.
            if (catalog == null)
                return null;

            if (catalog.TryGet(node.Type, out var descriptor))
                return descriptor;

            result.Add(Error("CAI0205", $"Unknown node type '{node.Type}'.", tree.Id, node.Id));
            return null;
        }

        private static void ValidateAgainstDescriptor(
            CaiTree tree,
            CaiNode node,
            CaiNodeDescriptor descriptor,
            Dictionary<string, CaiBehaviorParameter> parameters,
            List<CaiDiagnostic> result)
        {
            // SubTree's children are the behavior it points at, not the other
            // way round, so it carries no children of its own.
            if ((descriptor.Kind == CaiNodeKind.Action || descriptor.Kind == CaiNodeKind.Condition ||
                 descriptor.Kind == CaiNodeKind.SubTree) && node.Children.Count != 0)
                result.Add(Error("CAI0206", $"{descriptor.Kind} node cannot have children.", tree.Id, node.Id));

            // Kinds other than Action, Condition, SubTree and Decorator get no child-count check
            // here.
            if (descriptor.Kind == CaiNodeKind.Decorator && node.Children.Count != 1)
                result.Add(Error("CAI0207", "Decorator node must have exactly one child.", tree.Id, node.Id));

            foreach (var port in descriptor.Ports)
            {
                // Only presence is checked here; the value is checked in the last loop.
                if (port.Required && !node.Ports.ContainsKey(port.Name))
                    result.Add(Error("CAI0208", $"Required port '{port.Name}' is missing.", tree.Id, node.Id));
            }

            // Port names are compared with ==, which is ordinal and case-sensitive for strings.
            foreach (var port in node.Ports.Keys.Where(name => !descriptor.Ports.Any(x => x.Name == name)))
                result.Add(Error("CAI0209", $"Unknown port '{port}'.", tree.Id, node.Id));

            // Only ports that are both declared and present get value checks, so unknown ports are
            // reported once and go no further.
            foreach (var port in descriptor.Ports)
            {
                if (node.Ports.TryGetValue(port.Name, out var value))
                    ValidatePortValue(tree, node, port, value, parameters, result);
            }
        }

        private static void ValidateChildren(
            CaiTree tree,
            CaiNode node,
            Dictionary<string, CaiNode> nodes,
            Dictionary<string, string> parents,
            List<CaiDiagnostic> result)
        {
            // localChildren catches repeats within this node, and parents catches a child claimed
            // by more than one node. A child listed twice by P reports CAI0211 and also CAI0212
            // with both parents named 'P'.
            var localChildren = new HashSet<string>(StringComparer.Ordinal);
            foreach (var child in node.Children)
            {
                // A missing child is still recorded in parents below.
                if (!nodes.ContainsKey(child))
                    result.Add(Error("CAI0210", $"Child node '{child}' does not exist.", tree.Id, node.Id));

                if (!localChildren.Add(child))
                    result.Add(Error("CAI0211", $"Child node '{child}' is repeated.", tree.Id, node.Id));

                if (parents.TryGetValue(child, out var parent))
                    result.Add(Error("CAI0212", $"Node '{child}' has multiple parents ('{parent}' and '{node.Id}').", tree.Id, child));
                else
                    parents[child] = node.Id;
            }
        }

        private static IEnumerable<string> ChildrenOf(Dictionary<string, CaiNode> nodes, string id)
        {
            return nodes.TryGetValue(id, out var node) ? node.Children : Enumerable.Empty<string>();
        }
    }
}
