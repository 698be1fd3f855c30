/*
 * Holds one skill definition and converts it to and from a <CSkill> XML element. Parse reads each
 * root attribute with a default when it is absent, and ToXml writes them all back, storing
 * HasCallback under the OnEnable attribute.
 */
using System.Xml.Linq;

namespace CradleLoader.Addons.Authoring
{
    /// <summary>Normal skill definition.</summary>
    public sealed class SkillDefinitionDocument : AddonDefinitionDocument
    {
        public const string RootElementName = "CSkill";
        public const string TriggerCallbackName = "OnTrigger";
        public override AddonDocumentKind Kind { get { return AddonDocumentKind.Skill; } }
        public override string CallbackName { get { return "OnEnable"; } }
        public string ItemId { get; set; } = string.Empty;
        public string TitleKey { get; set; } = string.Empty;
        public string DescriptionKey { get; set; } = string.Empty;
        public string Icon { get; set; } = string.Empty;
        public AddonSkillUnlockPolicy Unlock { get; set; } = AddonSkillUnlockPolicy.ConsumeOwnerItem;
        public AddonSkillTab Tab { get; set; }
        public string TriggerKey { get; set; } = string.Empty;
        /// <summary>
        /// True only when TriggerKey has a non-whitespace character, so an empty or blank key means
        /// no trigger.
        /// </summary>
        public bool HasTrigger { get { return !string.IsNullOrWhiteSpace(TriggerKey); } }
        public static SkillDefinitionDocument CreateTemplate()
        {
            return new SkillDefinitionDocument { Id = "local.skill", TitleKey = "New Skill" };
        }
        /// <summary>
        /// Missing attributes take defaults: empty strings, ConsumeOwnerItem for Unlock and Attack
        /// for Tab. Only OnEnable is read for the callback flag.
        /// </summary>
        public static SkillDefinitionDocument Parse(string xml)
        {
            XElement root = ParseRoot(xml, RootElementName);
            return new SkillDefinitionDocument
            {
                Version = IntAttribute(root, "Version", true, 1), Id = Attribute(root, "Id", ""),
                ItemId = Attribute(root, "ItemId", ""), TitleKey = Attribute(root, "TitleKey", ""),
                DescriptionKey = Attribute(root, "DescriptionKey", ""), Icon = Attribute(root, "Icon", ""),
                Unlock = EnumAttribute(root, "Unlock", AddonSkillUnlockPolicy.ConsumeOwnerItem),
                Tab = EnumAttribute(root, "Tab", AddonSkillTab.Attack), TriggerKey = Attribute(root, "TriggerKey", ""),
                HasCallback = BoolAttribute(root, "OnEnable")
            };
        }
        /// <summary>
        /// Every attribute is written in a fixed order, even when empty. Unlock and Tab are written
        /// as their enum names.
        /// </summary>
        public string ToXml()
        {
            return SingleElementDocument(RootElementName, new[]
            {
                Attr("Version", Int(Version)), Attr("Id", Id), Attr("ItemId", ItemId),
                Attr("TitleKey", TitleKey), Attr("DescriptionKey", DescriptionKey), Attr("Icon", Icon),
                Attr("Unlock", Unlock.ToString()), Attr("Tab", Tab.ToString()),
                Attr("TriggerKey", TriggerKey), Attr(CallbackName, Bool(HasCallback))
            });
        }
    }
}
