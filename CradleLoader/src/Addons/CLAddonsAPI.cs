/*
 * Mod-facing face of the add-on runtime. Every member answers from AddonRuntime, so mods, the
 * console and the adapters share one catalog and one state store.
 */
using CradleLoader.Addons.Catalog;
using CradleLoader.Addons.Runtime;

namespace CradleLoader.Addons
{
    public static class CLAddonsAPI
    {
        /// <summary>Null until the add-on documents have been read.</summary>
        public static AddonCatalog Catalog => AddonRuntime.Catalog;

        public static IAddonStateStore State => AddonRuntime.State;

        /// <summary>False for an unknown plugin or without a loaded game.</summary>
        public static bool SetPluginObtained(string id, bool obtained) => AddonRuntime.SetPluginObtained(id, obtained);

        /// <summary>Also false when turning on a plugin that is not obtained or whose Cost is more than the free enhancer slots.</summary>
        public static bool SetPluginEnabled(string id, bool enabled) => AddonRuntime.SetPluginEnabled(id, enabled);

        public static bool SetSkillObtained(string id, bool obtained) => AddonRuntime.SetSkillObtained(id, obtained);

        public static bool SetSkillEnabled(string id, bool enabled) => AddonRuntime.SetSkillEnabled(id, enabled);

        /// <summary>Runs the skill as if its trigger key were pressed.</summary>
        public static bool TriggerSkill(string id) => AddonRuntime.TriggerSkill(id);

        public static bool EquipStaff(string id, int grade) => AddonRuntime.EquipStaff(id, grade);
    }
}
