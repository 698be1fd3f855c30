/*
 * Start-up of Addons. Initialize reads every loaded mod package's add-on documents, *.citem for
 * items, *.cskill for skills and *.cplugin for plugins, from the package's Addons data folder (Data/Addons/ in the
 * package, installed to content/Addons/<id>), builds the one catalog from them, and registers the
 * trigger keys of its skills. A document that cannot be read is reported against its mod and left out;
 * the rest load. When a document sets its callback, the mod must have a type whose full name is
 * the document's Id; the callback is that type's method of the callback's name.
 * The game items are made later, just before the game builds its recipe table (RCP.initScript), by
 * when its item table exists and recipes can name add-on items: each item gets its game entry,
 * name and description, icon, and the food, grenade, staff, chest or plain item adapter of its kind;
 * each plugin gets its game enhancer (key cl_plugin_<id>, costing its Cost in slots), that
 * enhancer's item Enhancer_<key> and its icon.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CradleLoader.Addons.Adapters;
using CradleLoader.Addons.Authoring;
using CradleLoader.Addons.Catalog;
using CradleLoader.Addons.Definitions;
using CradleLoader.Errors;
using CradleLoader.Loader;
using CradleLoader.Loader.Packages;
using CradleLoader.Res;
using HarmonyLib;
using nel;
using XX;

namespace CradleLoader.Addons
{
    internal static class AddonsModule
    {
        /// <summary>Name of the data module folder that holds the documents.</summary>
        internal const string DataModule = "Addons";
        internal const string ItemExtension = ".citem";
        internal const string SkillExtension = ".cskill";
        internal const string PluginExtension = ".cplugin";

        /// <summary>Prefix of every add-on plugin's key in the game's enhancer table.</summary>
        internal const string EnhancerKeyPrefix = "cl_plugin_";

        private const string Tag = "[CradleLoader.Addons]";

        internal static void Initialize()
        {
            var items = new List<ItemRegistration>();
            var skills = new List<SkillDefinition>();
            var plugins = new List<PluginDefinition>();
            var callbacks = new Dictionary<AddonDefinition, string>();
            // Item and skill ids share one space, so "give", "skill" and completions never meet
            // two records under one id.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (ModPackage package in ModPackageRegistry.Loaded)
            {
                string folder = package.DataDirectoryOf(DataModule);
                if (folder == null || !Directory.Exists(folder)) continue;
                ModResources resources = package.ResDirectory == null ? null : CLAPI.Res.For(package.Id).Mount(package.ResDirectory, 0);
                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    string extension = Path.GetExtension(file);
                    bool item = string.Equals(extension, ItemExtension, StringComparison.OrdinalIgnoreCase);
                    bool plugin = string.Equals(extension, PluginExtension, StringComparison.OrdinalIgnoreCase);
                    if (!item && !plugin && !string.Equals(extension, SkillExtension, StringComparison.OrdinalIgnoreCase)) continue;
                    try
                    {
                        if (item)
                        {
                            ItemDefinitionDocument document = ItemDefinitionDocument.Parse(File.ReadAllText(file));
                            Claim(ids, document.Id);
                            Type behavior = document.HasCallback ? BehaviorTypeOf(package, document.Id, true) : null;
                            ItemDefinition definition = AddonDefinitionBuilder.Item(document, behavior, ProviderOf(package, behavior), resources, package.Id);
                            items.Add(new ItemRegistration(definition, AliceItemCatalogAdapter.KeyPrefix + document.Id));
                            if (document.HasCallback) callbacks[definition] = document.CallbackName;
                        }
                        else if (plugin)
                        {
                            PluginDefinitionDocument document = PluginDefinitionDocument.Parse(File.ReadAllText(file));
                            Claim(ids, document.Id);
                            Type behavior = document.HasCallback ? BehaviorTypeOf(package, document.Id, true) : null;
                            PluginDefinition definition = AddonDefinitionBuilder.Plugin(document, behavior, ProviderOf(package, behavior), resources, package.Id);
                            plugins.Add(definition);
                            if (document.HasCallback) callbacks[definition] = document.CallbackName;
                        }
                        else
                        {
                            SkillDefinitionDocument document = SkillDefinitionDocument.Parse(File.ReadAllText(file));
                            Claim(ids, document.Id);
                            // A skill with a trigger key uses its type for OnTrigger even when OnEnable is not set.
                            Type behavior = document.HasCallback || document.HasTrigger ? BehaviorTypeOf(package, document.Id, document.HasCallback) : null;
                            SkillDefinition definition = AddonDefinitionBuilder.Skill(document, behavior, ProviderOf(package, behavior), resources, package.Id);
                            skills.Add(definition);
                            if (document.HasCallback) callbacks[definition] = document.CallbackName;
                            if (document.HasTrigger && !AliceSkillTriggers.Register(document.Id, document.TriggerKey))
                                ErrorLog.ReportContent(package.Id, Tag + " Skill " + document.Id + " of " + package.Id + " has a trigger key that can't be used: '" + document.TriggerKey + "'.");
                        }
                    }
                    catch (Exception e)
                    {
                        ErrorLog.ReportContent(package.Id, Tag + " " + Path.GetRelativePath(folder, file) + " of " + package.Id + " was not loaded: " + e.Message);
                    }
                }
            }

            AddonRuntime.Catalog = new AddonCatalog(items, plugins, skills, callbacks);
            // The state is registered as save data now, so the first save read already holds it.
            Save.SaveRuntime.Get<Runtime.AddonSaveData>();
            Plugin.Logger.LogInfo($"{Tag} Read {items.Count} item(s), {plugins.Count} plugin(s) and {skills.Count} skill(s).");
        }

        /// <summary>
        /// Makes or finds the game item of every add-on item, sets its texts, category, colour and icon,
        /// and hands it to the adapter of its kind. Does nothing before the catalog or the game's
        /// item table exists; one item's failure is reported and the rest go on.
        /// </summary>
        internal static void InstallItems()
        {
            AddonCatalog catalog = AddonRuntime.Catalog;
            if (catalog == null || NelItem.OData == null) return;
            foreach (ItemRegistration registration in catalog.Items)
            {
                try { Install(registration); }
                catch (Exception e) { AddonDiagnostics.Report(e, "installing Addons item " + registration.Item.Id); }
            }
        }

        /// <summary>
        /// Makes or finds the game enhancer of every add-on plugin and its item, and places its
        /// icon. Does nothing before the catalog or the game's item table exists.
        /// </summary>
        internal static void InstallPlugins()
        {
            AddonCatalog catalog = AddonRuntime.Catalog;
            if (catalog == null || NelItem.OData == null) return;
            foreach (PluginDefinition plugin in catalog.Plugins)
            {
                try
                {
                    string key = EnhancerKeyPrefix + plugin.Id, itemKey = "Enhancer_" + key;
                    NelItem item = NelItem.GetById(itemKey, true)
                        ?? NelItem.CreateItemEntry(itemKey, new NelItem(itemKey, 0, 0, 1), 65535, false);
                    // Named by TitleKey and DescriptionKey, as add-on items are by theirs.
                    Name(item, plugin.TitleKey, plugin.DescriptionKey);
                    if (ENHA.Get(key) == null) ENHA.AEh.Add(new ENHA.Enhancer(key, plugin.Cost));
                    AliceIconAtlas.EnhancerFrame(plugin.Id, plugin.IconImage);
                }
                catch (Exception e) { AddonDiagnostics.Report(e, "installing Addons plugin " + plugin.Id); }
            }
        }

        private static void Install(ItemRegistration registration)
        {
            ItemDefinition definition = registration.Item;
            string key = registration.NativeKey;
            NelItem item = NelItem.GetById(key, true)
                ?? NelItem.CreateItemEntry(key, new NelItem(key, 0, definition.Price, definition.StackLimit), 65535, false);
            Name(item, definition.NameKey, definition.DescriptionKey);
            // Category is a NelItem.CATEG name in any case; another name keeps the game's default.
            if (FEnum<NelItem.CATEG>.TryParse(definition.Category, out NelItem.CATEG category, true, false))
                item.category = category;
            if (AddonColor.TryParse(definition.Color, out uint argb))
                item.SpecificColor = C32.d2c(argb);
            if (AliceIconAtlas.TryItemIcon(definition.Id, definition.IconImage, out int icon))
                item.specific_icon_id = icon;
            switch (definition.Kind)
            {
                case AddonItemKind.Food:
                    AliceFoodAdapter.Register(item, definition);
                    break;
                case AddonItemKind.Grenade:
                    AliceGrenadeAdapter.Register(item, definition);
                    break;
                case AddonItemKind.Staff:
                    AliceStaffAdapter.Register(item, definition);
                    break;
                case AddonItemKind.Chest:
                    AliceChestAdapter.Register(item, definition);
                    break;
                case AddonItemKind.Item:
                    AliceItemUseAdapter.Register(item, definition);
                    break;
            }
        }

        /// <summary>
        /// Gives a game item the texts of its name and description keys, read when shown as the game
        /// reads its own items' texts; a key without a text shows as written, and no name shows the
        /// item's key.
        /// </summary>
        private static void Name(NelItem item, string nameKey, string descriptionKey)
        {
            item.FnGetName = (Itm, grade, count) => TextOf(nameKey) ?? Itm.key;
            item.FnGetDesc = (Itm, grade, count) => TextOf(descriptionKey) ?? "";
        }

        private static string TextOf(string key)
        {
            return string.IsNullOrEmpty(key) ? null : CLAPI.Localization.Get(key) ?? key;
        }

        private static void Claim(HashSet<string> ids, string id)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new AddonFormatException("The document has no Id.");
            if (!ids.Add(id)) throw new AddonFormatException("Id '" + id + "' is already used by another add-on document.");
        }

        /// <summary>
        /// The package's type whose full name is the id, or null; an error when required and there
        /// is none.
        /// </summary>
        private static Type BehaviorTypeOf(ModPackage package, string id, bool required)
        {
            Type type = package.Assemblies.Select(assembly => assembly.GetType(id, false)).FirstOrDefault(t => t != null);
            if (type == null && required)
                throw new AddonFormatException("The document sets its callback, but " + package.Id + " has no type named '" + id + "'.");
            return type;
        }

        private static Assembly ProviderOf(ModPackage package, Type behavior)
        {
            return behavior?.Assembly ?? package.Assemblies.FirstOrDefault();
        }
    }

    [HarmonyPatch(typeof(RCP), "initScript")]
    internal static class Patch_RCP_initScript_Addons
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            CLAPI.Errors.Guard(AddonsModule.InstallItems, "installing Addons items");
            CLAPI.Errors.Guard(AddonsModule.InstallPlugins, "installing Addons plugins");
        }
    }
}
