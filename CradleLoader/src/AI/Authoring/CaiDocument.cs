/*
 * The .cai behavior document as it stands in its JSON file: format "cl.ai.behavior", version 1, a
 * behavior id, the name of its main tree, the trees with their nodes, the behavior parameters
 * (JSON key "behaviorAttributes") and the editor's layout. Every list and map starts empty, so a
 * key left out of the file reads as empty rather than null. Node ports keep their raw JSON values;
 * CaiValidator checks them and BehaviorCompiler reads them.
 */
namespace CradleLoader.AI.Authoring
{
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>One .cai behavior file.</summary>
    public sealed class CaiDocument
    {
        [JsonProperty("format")]
        public string Format { get; set; }

        [JsonProperty("version")]
        public int Version { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("mainTree")]
        public string MainTree { get; set; }

        /// <summary>No longer supported; any entry is reported as CAI0006.</summary>
        [JsonProperty("imports")]
        public List<JToken> Imports { get; set; } = new List<JToken>();

        [JsonProperty("trees")]
        public List<CaiTree> Trees { get; set; } = new List<CaiTree>();

        [JsonProperty("behaviorAttributes")]
        public Dictionary<string, CaiBehaviorParameter> BehaviorParameters { get; set; } = new Dictionary<string, CaiBehaviorParameter>();

        [JsonProperty("editor")]
        public CaiEditor Editor { get; set; } = new CaiEditor();
    }

    /// <summary>A named tree: its root node id and its nodes.</summary>
    public sealed class CaiTree
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("root")]
        public string Root { get; set; }

        [JsonProperty("nodes")]
        public List<CaiNode> Nodes { get; set; } = new List<CaiNode>();
    }

    /// <summary>A node: its type, the ids of its children in order, and its port values.</summary>
    public sealed class CaiNode
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("children")]
        public List<string> Children { get; set; } = new List<string>();

        [JsonProperty("ports")]
        public Dictionary<string, JToken> Ports { get; set; } = new Dictionary<string, JToken>();
    }

    /// <summary>A behavior parameter: "string", "boolean", "integer" or "number", and its default.</summary>
    public sealed class CaiBehaviorParameter
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("default")]
        public JToken Default { get; set; }
    }

    /// <summary>The editor's layout, keyed by node id; the runtime ignores it.</summary>
    public sealed class CaiEditor
    {
        [JsonProperty("nodes")]
        public Dictionary<string, JToken> Nodes { get; set; } = new Dictionary<string, JToken>();

        [JsonProperty("viewport")]
        public CaiViewport Viewport { get; set; } = new CaiViewport();
    }

    public sealed class CaiViewport
    {
        [JsonProperty("zoom")]
        public double Zoom { get; set; } = 1d;
    }
}
