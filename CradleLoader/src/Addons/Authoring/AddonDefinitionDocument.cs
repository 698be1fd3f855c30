/*
 * Shared base of the <CItem>, <CSkill> and <CPlugin> documents: the fields every document has (Id, Version
 * and the callback flag) and the small XML helpers all use. The readers throw
 * AddonFormatException for text that is not well-formed, a wrong root element, or an attribute
 * value of the wrong form; an absent attribute takes the caller's fallback. The writers build one
 * element with its attributes in the order given and return it as text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace CradleLoader.Addons.Authoring
{
    public abstract class AddonDefinitionDocument
    {
        public abstract AddonDocumentKind Kind { get; }
        public string Id { get; set; } = string.Empty;
        public int Version { get; set; } = 1;
        /// <summary>
        /// Whether the mod has code for CallbackName; written as that attribute's boolean.
        /// </summary>
        public bool HasCallback { get; set; }
        /// <summary>
        /// Name of the document's callback attribute, and of the method the mod provides for it.
        /// </summary>
        public abstract string CallbackName { get; }
        /// <summary>
        /// Only LocalName is compared, so a root element in a namespace is still accepted.
        /// </summary>
        protected static XElement ParseRoot(string xml, string root)
        {
            XDocument document;
            try { document = XDocument.Parse(xml ?? string.Empty); }
            catch (XmlException e) { throw new AddonFormatException("The document is not well-formed XML: " + e.Message, e); }
            if (document.Root == null || document.Root.Name.LocalName != root)
                throw new AddonFormatException("The root element must be <" + root + ">.");
            return document.Root;
        }
        protected static string Attribute(XElement element, string name, string fallback)
        {
            XAttribute attribute = element.Attribute(name);
            return attribute == null ? fallback : attribute.Value;
        }
        /// <summary>
        /// A whole number in invariant culture; with positive set, 0 and below are refused too.
        /// </summary>
        protected static int IntAttribute(XElement element, string name, bool positive, int fallback)
        {
            XAttribute attribute = element.Attribute(name);
            if (attribute == null) return fallback;
            int value;
            if (!int.TryParse(attribute.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || positive && value < 1)
                throw new AddonFormatException("Attribute '" + name + "' on <" + element.Name.LocalName + "> must be a whole number" + (positive ? " above 0." : "."));
            return value;
        }
        /// <summary>
        /// Absent means false; "true" and "false" are read in any case.
        /// </summary>
        protected static bool BoolAttribute(XElement element, string name)
        {
            XAttribute attribute = element.Attribute(name);
            if (attribute == null) return false;
            bool value;
            if (!bool.TryParse(attribute.Value.Trim(), out value))
                throw new AddonFormatException("Attribute '" + name + "' on <" + element.Name.LocalName + "> must be true or false.");
            return value;
        }
        /// <summary>
        /// Member names only, matched exactly; a number is refused even when it is a member's
        /// value.
        /// </summary>
        protected static T EnumAttribute<T>(XElement element, string name, T fallback) where T : struct, Enum
        {
            XAttribute attribute = element.Attribute(name);
            if (attribute == null) return fallback;
            string text = attribute.Value.Trim();
            if (Array.IndexOf(Enum.GetNames(typeof(T)), text) < 0)
                throw new AddonFormatException("Attribute '" + name + "' on <" + element.Name.LocalName + "> must be one of " + string.Join(", ", Enum.GetNames(typeof(T))) + ".");
            return (T)Enum.Parse(typeof(T), text);
        }
        /// <summary>
        /// Each child is element text, as Element returns it.
        /// </summary>
        protected static string SingleElementDocument(string root, IEnumerable<KeyValuePair<string, string>> attributes, IEnumerable<string> children = null)
        {
            XElement element = Build(root, attributes);
            if (children != null) foreach (string child in children) element.Add(XElement.Parse(child));
            return element.ToString();
        }
        protected static string Element(string name, params IEnumerable<KeyValuePair<string, string>> attributes)
        {
            return Build(name, attributes).ToString();
        }
        protected static KeyValuePair<string, string> Attr(string name, string value)
        {
            return new KeyValuePair<string, string>(name, value ?? string.Empty);
        }
        protected static string Int(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
        protected static string Bool(bool value)
        {
            return value ? "true" : "false";
        }
        private static XElement Build(string name, IEnumerable<KeyValuePair<string, string>> attributes)
        {
            return new XElement(name, attributes.Select(pair => new XAttribute(pair.Key, pair.Value)));
        }
    }
}
