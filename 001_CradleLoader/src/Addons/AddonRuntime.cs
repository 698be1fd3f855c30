/*
 * The one add-on catalog and state store, and the changes of state the console, the debug tab and
 * the key triggers ask for. CLAddonsAPI shows the same members to mods. Each change needs a known
 * id and a loaded game and answers whether it went through; a plugin or skill must be obtained
 * before it can be enabled, and losing it disables it too. Turning a skill on runs its document's
 * callback (OnEnable), and triggering it runs OnTrigger; a callback that throws is reported.
 */
using System;
using CradleLoader.Addons.Adapters;
using CradleLoader.Addons.Authoring;
using CradleLoader.Addons.Catalog;
using CradleLoader.Addons.Definitions;
using CradleLoader.Addons.Runtime;
using nel;

namespace CradleLoader.Addons
{
    internal static class AddonRuntime
    {
        /// <summary>Null until AddonsModule has read the documents.</summary>
        internal static AddonCatalog Catalog { get; set; }

        internal static AddonStateStore State { get; } = new AddonStateStore();

        internal static bool SetPluginObtained(string id, bool obtained)
        {
            if (Catalog?.GetPlugin(id) == null || API.GameBinding.Player == null) return false;
            State.SetObtained(id, obtained);
            if (!obtained) State.SetEnabled(id, false);
            return true;
        }

        internal static bool SetPluginEnabled(string id, bool enabled)
        {
            if (Catalog?.GetPlugin(id) == null || API.GameBinding.Player == null || enabled && !State.IsObtained(id)) return false;
            State.SetEnabled(id, enabled);
            return true;
        }

        internal static bool SetSkillObtained(string id, bool obtained)
        {
            if (Catalog?.GetSkill(id) == null || API.GameBinding.Player == null) return false;
            State.SetObtained(id, obtained);
            if (!obtained) State.SetEnabled(id, false);
            return true;
        }

        internal static bool SetSkillEnabled(string id, bool enabled)
        {
            SkillDefinition skill = Catalog?.GetSkill(id);
            if (skill == null || API.GameBinding.Player == null || enabled && !State.IsObtained(id)) return false;
            bool was = State.IsEnabled(id);
            State.SetEnabled(id, enabled);
            // The callback runs only on the change from off to on.
            if (enabled && !was)
            {
                try { (Catalog.CreateBehavior(skill) as AddonBehavior)?.Run(id); }
                catch (Exception e) { AddonDiagnostics.Report(e, "running OnEnable of Addons skill " + id); }
            }
            return true;
        }

        /// <summary>
        /// False when the skill is unknown, has no trigger key, is not learned and on, or its
        /// OnTrigger threw.
        /// </summary>
        internal static bool TriggerSkill(string id)
        {
            SkillDefinition skill = Catalog?.GetSkill(id);
            if (skill == null || string.IsNullOrEmpty(skill.TriggerKey) || !State.IsObtained(id) || !State.IsEnabled(id)) return false;
            try { (Catalog.CreateBehavior(skill) as AddonBehavior)?.Invoke(SkillDefinitionDocument.TriggerCallbackName, id); }
            catch (Exception e) { AddonDiagnostics.Report(e, "running OnTrigger of Addons skill " + id); return false; }
            return true;
        }

        /// <summary>
        /// Puts the add-on staff into the player's hands at the given grade; false without a
        /// loaded game or for an id that is not an installed staff.
        /// </summary>
        internal static bool EquipStaff(string id, int grade)
        {
            PR player = API.GameBinding.Player;
            string key = AliceItemCatalogAdapter.NativeKeyOfAddonId(Catalog, id);
            if (player?.Skill == null || !AliceStaffAdapter.TryGet(key, out CaneManager.CaneItem cane)) return false;
            player.Skill.getCurrentCaneEquip().setSrcCane(cane, grade);
            return true;
        }
    }
}
