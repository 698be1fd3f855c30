/*
 * The node types a document may use, looked up by exact type name. The kind decides the child
 * rules CaiValidator applies; the origin tells the loader's own nodes from those that hand work to
 * the game's enemy AI.
 */
namespace CradleLoader.AI.Authoring
{
    using System;
    using System.Collections.Generic;

    public enum CaiNodeKind
    {
        Composite,
        Decorator,
        Action,
        Condition,
        SubTree
    }

    public enum CaiNodeOrigin
    {
        BuiltIn,
        Native
    }

    public sealed class CaiNodeCatalog
    {
        private readonly Dictionary<string, CaiNodeDescriptor> nodes = new Dictionary<string, CaiNodeDescriptor>(StringComparer.Ordinal);

        /// <summary>A later descriptor with the same type replaces an earlier one.</summary>
        public CaiNodeCatalog(IEnumerable<CaiNodeDescriptor> descriptors)
        {
            foreach (CaiNodeDescriptor descriptor in descriptors)
                nodes[descriptor.Type] = descriptor;
        }

        /// <summary>A null type is never found.</summary>
        public bool TryGet(string type, out CaiNodeDescriptor descriptor)
        {
            descriptor = null;
            return type != null && nodes.TryGetValue(type, out descriptor);
        }
    }
}
