/*
 * Describes behavior-tree node types, their data ports, and the reserved built-in behavior ids. A
 * node descriptor holds its ports and looks one up by exact name. A port descriptor carries a key,
 * a type and a required flag, plus an optional default, a range, a per-child flag and a list of
 * enum choices. Constructors reject a null name or type, while the settable properties can still
 * change after construction.
 */
namespace CradleLoader.AI.Authoring
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Static definition used to populate the palette, validate inspector data and serialize the
    /// single existing BT YAML schema.
    /// </summary>
    public sealed class CaiPortDescriptor
    {
        /// <summary>
        /// Initializes an immutable port definition.
        /// </summary>
        /// <param name="name">Exact YAML key; required and unique within its pack.</param>
        /// <param name="type">One supported pack-type identifier.</param>
        /// <param name="required">Whether absence must be rejected on save.</param>
        public CaiPortDescriptor(string name, string type, bool required = false)
        {
            // A null name or type throws ArgumentNullException, so both are never null after
            // construction.
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Type = type ?? throw new ArgumentNullException(nameof(type));
            Required = required;
        }

        /// <summary>Gets the exact node data key without synthesis, aliasing or translation.</summary>
        public string Name { get; }

        /// <summary>Gets the validated pack type of the value.</summary>
        public string Type { get; }

        /// <summary>Gets whether absence is an authoring error.</summary>
        public bool Required { get; }

        /// <summary>Gets or sets the default applied to fresh palette nodes.</summary>
        public object? DefaultValue { get; set; }

        /// <summary>Gets or sets the inclusive lower bound.</summary>
        public double? Minimum { get; set; }

        /// <summary>Gets or sets the inclusive upper bound.</summary>
        public double? Maximum { get; set; }

        /// <summary>Gets or sets one-to-one parallel arrays versus the exact single expression emitted to every child.</summary>
        public bool PerChild { get; set; }

        /// <summary>
        /// Both default to empty rather than null, so readers never need a null check.
        /// </summary>
        public string Description { get; set; } = string.Empty;
        public IReadOnlyList<string> EnumValues { get; set; } = System.Array.Empty<string>();
    }

    public sealed class CaiNodeDescriptor
    {
        public CaiNodeDescriptor(string type, string displayName, CaiNodeKind kind, params CaiPortDescriptor[] ports)
        {
            Type = type ?? throw new ArgumentNullException(nameof(type));
            // A null display name falls back to the type string.
            DisplayName = displayName ?? type;
            Kind = kind;
            // A null ports array is stored as an empty array; calling with no ports already yields
            // an empty params array.
            Ports = ports ?? Array.Empty<CaiPortDescriptor>();
        }

        public string Type { get; }
        public string DisplayName { get; }
        public CaiNodeKind Kind { get; }
        public CaiNodeOrigin Origin { get; set; }
        public IReadOnlyList<CaiPortDescriptor> Ports { get; }
        /// <summary>
        /// Linear search with case-sensitive ordinal string equality; when two ports share a name,
        /// the first one wins.
        /// </summary>
        public bool TryGetPort(string name, out CaiPortDescriptor port)
        {
            foreach (CaiPortDescriptor candidate in Ports)
            { if (candidate.Name == name) { port = candidate; return true; } }
            // On a miss the out value is null despite its non-nullable type, so callers must check
            // the return value first.
            port = null!;
            return false;
        }
        public string Group { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
    }

    /// <summary>Exact reserved built-in behavior table.</summary>
    public static class CaiBuiltInBehaviors
    {
        /// <summary>The built-in behavior IDs.</summary>
        public static IReadOnlyList<string> Ids { get; } = new[] { "cl.helper_combat", "cl-cnpc-mortal", "cl-cnpc-caster" };
    }
}
