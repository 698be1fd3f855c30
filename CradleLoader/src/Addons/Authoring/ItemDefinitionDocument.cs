/*
 * Holds one item definition as editable fields and converts it to and from a <CItem> XML element.
 * Parse reads the root attributes and passes each optional child element to its own Parse helper.
 * That helper fills defaults for missing values and throws AddonFormatException on unknown
 * attributes or bad values. ToXml works the other way: it writes only the child element that
 * matches ItemKind, using the *Attributes helpers that mirror the parsers. ItemKind also picks the
 * callback attribute name, so Parse and ToXml must agree on OnExplode, OnEat and OnUse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace CradleLoader.Addons.Authoring
{
    /// <summary>Normal item definition.</summary>
    public sealed class ItemDefinitionDocument : AddonDefinitionDocument
    {
        public const string RootElementName = "CItem";
        public override AddonDocumentKind Kind { get { return AddonDocumentKind.Item; } }
        public string NameKey { get; set; } = string.Empty;
        public string DescriptionKey { get; set; } = string.Empty;
        public string Icon { get; set; } = string.Empty;
        public string Color { get; set; } = string.Empty;
        public int Price { get; set; }
        /// <summary>
        /// The default of 1 matches the fallback Parse uses when StackLimit is absent.
        /// </summary>
        public int StackLimit { get; set; } = 1;
        public string Category { get; set; } = "Other";
        /// <summary>
        /// Grenades and food use their own callback attribute name. Every other kind, staves and
        /// chests included, writes OnUse, and CallbackAttribute reads these same three names back.
        /// </summary>
        public override string CallbackName
        {
            get
            {
                if (ItemKind == AddonItemKind.Grenade) return "OnExplode";
                if (ItemKind == AddonItemKind.Food) return "OnEat";
                return "OnUse";
            }
        }
        public AddonItemKind ItemKind { get; set; }
        /// <summary>
        /// Every child section is always non-null and holds defaults, so callers can read it
        /// whatever ItemKind is. ToXml writes only the section that matches ItemKind.
        /// </summary>
        public ItemUseDocument Use { get; set; } = new ItemUseDocument();
        public ItemCookingDocument Cooking { get; set; } = new ItemCookingDocument();
        public ItemStaffDocument Staff { get; set; } = new ItemStaffDocument();
        /// <summary>
        /// This matches the fallback in ParseGrenade when no &lt;Grenade&gt; element exists, so a
        /// new grenade and a parsed one without that element start alike.
        /// </summary>
        public ItemGrenadeDocument Grenade { get; set; } = ItemGrenadeDocument.CreateDefault("Fire");
        public ItemChestDocument Chest { get; set; } = new ItemChestDocument();
        public ItemFoodDocument Food { get; set; } = new ItemFoodDocument();
        public static ItemDefinitionDocument CreateTemplate()
        {
            return new ItemDefinitionDocument { Id = "local.item", NameKey = "New Item" };
        }
        /// <summary>
        /// Kind defaults to Item when the attribute is absent, which lets ToXml leave Kind out for
        /// plain items. Every child is parsed even when it does not match Kind, so a bad
        /// &lt;Food&gt; on a staff item still throws.
        /// </summary>
        public static ItemDefinitionDocument Parse(string xml)
        {
            XElement root = ParseRoot(xml, RootElementName);
            return new ItemDefinitionDocument
            {
                Version = IntAttribute(root, "Version", true, 1), Id = Attribute(root, "Id", ""),
                NameKey = Attribute(root, "NameKey", ""), DescriptionKey = Attribute(root, "DescriptionKey", ""),
                Icon = Attribute(root, "Icon", ""), Color = Attribute(root, "Color", ""),
                Price = IntAttribute(root, "Price", false, 0), StackLimit = IntAttribute(root, "StackLimit", false, 1),
                Category = Attribute(root, "Category", "Other"), HasCallback = CallbackAttribute(root),
                ItemKind = EnumAttribute(root, "Kind", AddonItemKind.Item),
                Use = ParseUse(root.Element("Use")), Cooking = ParseCooking(root.Element("Cooking")),
                Staff = ParseStaff(root.Element("Staff")), Grenade = ParseGrenade(root.Element("Grenade")),
                Chest = ParseChest(root.Element("Chest")), Food = ParseFood(root.Element("Food"))
            };
        }
        /// <summary>
        /// Children are built first and passed to SingleElementDocument with the root attributes.
        /// Use and Cooking are written only for plain items, and only when not empty. The other
        /// kinds always write their section, even if it holds only defaults. For example, a grenade
        /// writes Kind="Grenade", a &lt;Grenade&gt; child, and its HasCallback under OnExplode.
        /// </summary>
        public string ToXml()
        {
            List<string> children = new List<string>();
            if (ItemKind == AddonItemKind.Item && !Use.IsEmpty) children.Add(Element("Use", UseAttributes(Use)));
            if (ItemKind == AddonItemKind.Item && !Cooking.IsEmpty) children.Add(Element("Cooking", Attr("Type", Cooking.Type), Attr("Fullness", Int(Cooking.Fullness)), Attr("Effects", Cooking.Effects)));
            if (ItemKind == AddonItemKind.Staff) children.Add(Element("Staff", StaffAttributes(Staff)));
            if (ItemKind == AddonItemKind.Grenade) children.Add(Element("Grenade", GrenadeAttributes(Grenade)));
            if (ItemKind == AddonItemKind.Chest) children.Add(Element("Chest", ChestAttributes(Chest)));
            if (ItemKind == AddonItemKind.Food) children.Add(Element("Food", FoodAttributes(Food)));
            List<KeyValuePair<string, string>> attributes = new List<KeyValuePair<string, string>>
            {
                Attr("Version", Int(Version)), Attr("Id", Id)
            };
            // Item is the parse default, so leaving Kind out for plain items still reads back as
            // Item.
            if (ItemKind != AddonItemKind.Item) attributes.Add(Attr("Kind", ItemKind.ToString()));
            attributes.AddRange(new[]
            {
                Attr("NameKey", NameKey), Attr("DescriptionKey", DescriptionKey),
                Attr("Icon", Icon), Attr("Color", Color), Attr("Price", Int(Price)),
                Attr("StackLimit", Int(StackLimit)), Attr("Category", Category),
                Attr(CallbackName, Bool(HasCallback))
            });
            return SingleElementDocument(RootElementName, attributes, children);
        }
        /// <summary>
        /// These are the names of the fixed attributes for each child element, and the Parse
        /// helpers reject any other name. The exception is &lt;Staff&gt;, where other names are
        /// checked as staff stats instead.
        /// </summary>
        private static readonly string[] StaffFields = new[] { "Color", "HeadX", "HeadY", "GlowPath", "Look" };
        private static readonly string[] GrenadeFields = new[] { "Type", "Damage", "MpDamage", "Radius", "Color" };
        private static readonly string[] ChestFields = new[] { "Rare", "Color", "Prizes" };
        private static readonly string[] FoodFields = new[] { "Fullness", "Effects", "Drink", "EdibleInBattle", "Rots", "DigestRate" };
        /// <summary>
        /// Only numeric fields that were present when parsed are written, so an absent HP stays
        /// absent rather than becoming 0. ApplyLevel is tied to Apply and is dropped when Apply is
        /// empty. GradeMultiplier is always written in round-trip format and invariant culture, so
        /// the float reads back unchanged. For example, Mp=5 with the others null and no Apply
        /// gives MP="5" and GradeMultiplier="3".
        /// </summary>
        private static List<KeyValuePair<string, string>> UseAttributes(ItemUseDocument use)
        {
            List<KeyValuePair<string, string>> attributes = new List<KeyValuePair<string, string>>();
            AddNumber(attributes, "HP", use.Hp);
            AddNumber(attributes, "MPCrack", use.MpCrack);
            AddNumber(attributes, "MP", use.Mp);
            AddNumber(attributes, "EP", use.Ep);
            if (use.Cure.Length > 0) attributes.Add(Attr("Cure", use.Cure));
            if (use.Apply.Length > 0)
            {
                attributes.Add(Attr("Apply", use.Apply));
                attributes.Add(Attr("ApplyLevel", Int(use.ApplyLevel)));
            }
            attributes.Add(Attr("GradeMultiplier", use.GradeMultiplier.ToString("R", CultureInfo.InvariantCulture)));
            return attributes;
        }
        private static void AddNumber(List<KeyValuePair<string, string>> attributes, string name, int? value)
        {
            if (value.HasValue) attributes.Add(Attr(name, Int(value.Value)));
        }
        /// <summary>
        /// A missing &lt;Use&gt; gives an empty document, which ToXml then leaves out.
        /// </summary>
        private static ItemUseDocument ParseUse(XElement element)
        {
            if (element == null) return new ItemUseDocument();
            return new ItemUseDocument
            {
                Hp = OptionalIntAttribute(element, "HP"), MpCrack = OptionalIntAttribute(element, "MPCrack"),
                Mp = OptionalIntAttribute(element, "MP"), Ep = OptionalIntAttribute(element, "EP"),
                Cure = Attribute(element, "Cure", ""), Apply = Attribute(element, "Apply", ""),
                ApplyLevel = IntAttribute(element, "ApplyLevel", false, 1),
                GradeMultiplier = GradeMultiplierAttribute(element)
            };
        }
        /// <summary>
        /// Null means the attribute is absent, which lets UseAttributes tell a missing value from
        /// an explicit 0. Present values are parsed by IntAttribute.
        /// </summary>
        private static int? OptionalIntAttribute(XElement element, string name)
        {
            return element.Attribute(name) == null ? (int?)null : IntAttribute(element, name, false, 0);
        }
        /// <summary>
        /// An absent value gives 3. A present value must parse as an invariant-culture float, so
        /// "1.5" gives 1.5 while "1,5" is rejected, because NumberStyles.Float does not allow
        /// thousands separators.
        /// </summary>
        private static float GradeMultiplierAttribute(XElement element)
        {
            XAttribute attribute = element.Attribute("GradeMultiplier");
            if (attribute == null) return 3f;
            float value;
            if (!float.TryParse(attribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new AddonFormatException("Attribute 'GradeMultiplier' on <" + element.Name.LocalName + "> must be a number.");
            return value;
        }
        private static ItemCookingDocument ParseCooking(XElement element)
        {
            if (element == null) return new ItemCookingDocument();
            return new ItemCookingDocument { Type = Attribute(element, "Type", ""), Fullness = IntAttribute(element, "Fullness", false, 1), Effects = Attribute(element, "Effects", "") };
        }
        /// <summary>
        /// Checks OnExplode, then OnEat, then OnUse, regardless of Kind. The first of these that is
        /// present decides HasCallback, and if none is present the OnUse read decides.
        /// </summary>
        private static bool CallbackAttribute(XElement root)
        {
            if (root.Attribute("OnExplode") != null) return BoolAttribute(root, "OnExplode");
            return root.Attribute("OnEat") != null ? BoolAttribute(root, "OnEat") : BoolAttribute(root, "OnUse");
        }
        /// <summary>
        /// A missing &lt;Staff&gt; gives CreateDefault rather than a blank document. Fixed fields
        /// are read first and then skipped in the loop. Every other attribute must name a known
        /// staff stat and hold a value that AddonStaffStats accepts, and is then kept as its
        /// original text, keyed by its name.
        /// </summary>
        private static ItemStaffDocument ParseStaff(XElement element)
        {
            if (element == null) return ItemStaffDocument.CreateDefault();
            ItemStaffDocument staff = new ItemStaffDocument
            {
                Color = Attribute(element, "Color", AddonStaffStats.DefaultColor), HeadX = StaffNumber(element, "HeadX"),
                HeadY = StaffNumber(element, "HeadY"), GlowPath = Attribute(element, "GlowPath", ""),
                Look = Attribute(element, "Look", "")
            };
            foreach (XAttribute attribute in element.Attributes())
            {
                string name = attribute.Name.LocalName;
                if (Array.IndexOf(StaffFields, name) >= 0) continue;
                if (AddonStaffStats.Find(name) == null) throw new AddonFormatException("Unknown attribute '" + name + "' on <Staff>.");
                if (!AddonStaffStats.TryParseValue(attribute.Value, out _))
                    throw new AddonFormatException("Attribute '" + name + "' on <Staff> must be one or two numbers.");
                staff.Stats[name] = attribute.Value;
            }
            return staff;
        }
        /// <summary>
        /// An absent head offset defaults to 0, and a present one must be an invariant-culture
        /// float.
        /// </summary>
        private static float StaffNumber(XElement element, string name)
        {
            XAttribute attribute = element.Attribute(name);
            if (attribute == null) return 0f;
            float value;
            if (!float.TryParse(attribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new AddonFormatException("Attribute '" + name + "' on <Staff> must be a number.");
            return value;
        }
        /// <summary>
        /// Stats are written in the order of AddonStaffStats.All rather than the order they were
        /// read, and blank values are skipped. The output order therefore does not depend on the
        /// input order.
        /// </summary>
        private static List<KeyValuePair<string, string>> StaffAttributes(ItemStaffDocument staff)
        {
            List<KeyValuePair<string, string>> attributes = new List<KeyValuePair<string, string>>
            {
                Attr("Color", staff.Color), Attr("HeadX", staff.HeadX.ToString("R", CultureInfo.InvariantCulture)),
                Attr("HeadY", staff.HeadY.ToString("R", CultureInfo.InvariantCulture)),
                Attr("GlowPath", staff.GlowPath), Attr("Look", staff.Look)
            };
            foreach (AddonStaffStat stat in AddonStaffStats.All)
            {
                string value;
                if (staff.Stats.TryGetValue(stat.Name, out value) && !string.IsNullOrWhiteSpace(value)) attributes.Add(Attr(stat.Name, value));
            }
            return attributes;
        }
        /// <summary>
        /// Unknown attributes are rejected before Type is looked up. The stored Type is the name
        /// from the matched AddonGrenadeType. Damage, MpDamage and Radius fall back to that type's
        /// own values, so &lt;Grenade Type="Fire"/&gt; takes all three from the Fire entry.
        /// </summary>
        private static ItemGrenadeDocument ParseGrenade(XElement element)
        {
            if (element == null) return ItemGrenadeDocument.CreateDefault("Fire");
            foreach (XAttribute attribute in element.Attributes())
                if (Array.IndexOf(GrenadeFields, attribute.Name.LocalName) < 0) throw new AddonFormatException("Unknown attribute '" + attribute.Name.LocalName + "' on <Grenade>.");
            string typeName = Attribute(element, "Type", "Fire");
            AddonGrenadeType type = AddonGrenadeTypes.Find(typeName);
            if (type == null) throw new AddonFormatException("Attribute 'Type' on <Grenade> has an unknown value '" + typeName + "'.");
            return new ItemGrenadeDocument
            {
                Type = type.Name, Damage = GrenadeNumbers(element, "Damage", type.Damage),
                MpDamage = GrenadeNumbers(element, "MpDamage", type.MpDamage),
                Radius = GrenadeNumbers(element, "Radius", type.Radius), Color = Attribute(element, "Color", "")
            };
        }
        /// <summary>
        /// The fallback is checked as well, and the value must yield at least one number. The
        /// original text is returned, not a rewritten form.
        /// </summary>
        private static string GrenadeNumbers(XElement element, string name, string fallback)
        {
            string value = Attribute(element, name, fallback); float[] values;
            if (!AddonGradeValues.TryParse(value, out values) || values.Length == 0) throw new AddonFormatException("Attribute '" + name + "' on <Grenade> must be one or two numbers.");
            return value;
        }
        private static List<KeyValuePair<string, string>> GrenadeAttributes(ItemGrenadeDocument grenade)
        {
            return new List<KeyValuePair<string, string>> { Attr("Type", grenade.Type), Attr("Damage", grenade.Damage), Attr("MpDamage", grenade.MpDamage), Attr("Radius", grenade.Radius), Attr("Color", grenade.Color) };
        }
        private static void RejectUnknownAttributes(XElement element, string[] fields)
        {
            foreach (XAttribute attribute in element.Attributes()) if (Array.IndexOf(fields, attribute.Name.LocalName) < 0) throw new AddonFormatException("Unknown attribute '" + attribute.Name.LocalName + "' on <" + element.Name.LocalName + ">.");
        }
        /// <summary>
        /// Prizes and Color are checked, but their text is stored as written. Color defaults to
        /// #C8A060 when absent.
        /// </summary>
        private static ItemChestDocument ParseChest(XElement element)
        {
            if (element == null) return new ItemChestDocument();
            RejectUnknownAttributes(element, ChestFields);
            string prizes = Attribute(element, "Prizes", ""); string error;
            if (!AddonChestPrizes.TryParse(prizes, out _, out error)) throw new AddonFormatException("Attribute 'Prizes' on <Chest> is invalid. " + error);
            string color = Attribute(element, "Color", AddonChestPrizes.DefaultColor);
            if (!AddonColor.TryParse(color, out _)) throw new AddonFormatException("Attribute 'Color' on <Chest> must be #RRGGBB or #AARRGGBB.");
            return new ItemChestDocument { Rare = BoolAttribute(element, "Rare"), Color = color, Prizes = prizes };
        }
        private static List<KeyValuePair<string, string>> ChestAttributes(ItemChestDocument chest)
        {
            return new List<KeyValuePair<string, string>> { Attr("Rare", Bool(chest.Rare)), Attr("Color", chest.Color), Attr("Prizes", chest.Prizes) };
        }
        /// <summary>
        /// Fullness defaults to ItemFoodDocument's own default and must lie between 1 and 28, so
        /// Fullness="0" or "29" throws. Effects must pass AddonFoodEffects.TryParse but is kept as
        /// text.
        /// </summary>
        private static ItemFoodDocument ParseFood(XElement element)
        {
            if (element == null) return new ItemFoodDocument();
            RejectUnknownAttributes(element, FoodFields);
            int fullness = IntAttribute(element, "Fullness", false, new ItemFoodDocument().Fullness);
            if (fullness < 1 || fullness > 28) throw new AddonFormatException("Attribute 'Fullness' on <Food> must be an integer from 1 to " + 28 + ".");
            string effects = Attribute(element, "Effects", ""); string error;
            if (!AddonFoodEffects.TryParse(effects, out _, out error)) throw new AddonFormatException("Attribute 'Effects' on <Food> is invalid. " + error);
            return new ItemFoodDocument { Fullness = fullness, Effects = effects, Drink = BoolAttribute(element, "Drink"), EdibleInBattle = BoolAttribute(element, "EdibleInBattle"), Rots = BoolAttribute(element, "Rots"), DigestRate = DigestRateAttribute(element) };
        }
        /// <summary>
        /// Rejects non-numbers, NaN, infinities, zero and negatives. "NaN" parses under invariant
        /// culture, which is why the NaN check is separate. An absent value takes
        /// ItemFoodDocument's default.
        /// </summary>
        private static float DigestRateAttribute(XElement element)
        {
            XAttribute attribute = element.Attribute("DigestRate");
            if (attribute == null) return new ItemFoodDocument().DigestRate;
            float value;
            if (!float.TryParse(attribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || float.IsNaN(value) || float.IsInfinity(value) || value <= 0f) throw new AddonFormatException("Attribute 'DigestRate' on <Food> must be a number above 0.");
            return value;
        }
        /// <summary>
        /// Every food field is written, even at its default. DigestRate uses round-trip formatting,
        /// so Parse reads the same float back.
        /// </summary>
        private static List<KeyValuePair<string, string>> FoodAttributes(ItemFoodDocument food)
        {
            return new List<KeyValuePair<string, string>> { Attr("Fullness", Int(food.Fullness)), Attr("Effects", food.Effects), Attr("Drink", Bool(food.Drink)), Attr("EdibleInBattle", Bool(food.EdibleInBattle)), Attr("Rots", Bool(food.Rots)), Attr("DigestRate", food.DigestRate.ToString("R", CultureInfo.InvariantCulture)) };
        }
    }
}
