/*
 * Holds one plugin definition read from a <CPlugin> XML element. Parse reads each root attribute
 * with a default when it is absent; the OnEnable attribute says whether the mod has code for the
 * plugin being turned on.
 */
using System.Xml.Linq;

namespace CradleLoader.Addons.Authoring
{
    /// <summary>Enhancer plugin definition.</summary>
    public sealed class PluginDefinitionDocument : AddonDefinitionDocument
    {
        public const string RootElementName = "CPlugin";
        public override AddonDocumentKind Kind { get { return AddonDocumentKind.Plugin; } }
        public override string CallbackName { get { return "OnEnable"; } }
        public string ItemId { get; set; } = string.Empty;
        public string TitleKey { get; set; } = string.Empty;
        public string DescriptionKey { get; set; } = string.Empty;
        public string Icon { get; set; } = string.Empty;
        /// <summary>Enhancer slots the plugin takes while it is on.</summary>
        public int Cost { get; set; } = 1;
        /// <summary>
        /// Missing attributes take defaults: empty strings and a Cost of 1. Only OnEnable is read
        /// for the callback flag.
        /// </summary>
        public static PluginDefinitionDocument Parse(string xml)
        {
            XElement root = ParseRoot(xml, RootElementName);
            return new PluginDefinitionDocument
            {
                Version = IntAttribute(root, "Version", true, 1), Id = Attribute(root, "Id", ""),
                ItemId = Attribute(root, "ItemId", ""), TitleKey = Attribute(root, "TitleKey", ""),
                DescriptionKey = Attribute(root, "DescriptionKey", ""), Icon = Attribute(root, "Icon", ""),
                Cost = IntAttribute(root, "Cost", false, 1), HasCallback = BoolAttribute(root, "OnEnable")
            };
        }
    }
}
