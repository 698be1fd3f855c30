/*
 * The one add-on catalog and state store, and the changes of state the console, the debug tab and
 * the key triggers ask for. CLAddonsAPI shows the same members to mods. Each change needs a known
 * id and a loaded game and answers whether it went through; a plugin or skill must be obtained
 * before it can be enabled, and losing it disables it too. A plugin is the game enhancer of its
 * key: getting it adds the enhancer's item, and turning it on takes its Cost in enhancer slots, or
 * fails when they are not free. A learned skill is a game skill of its id with id 65535, shown
 * with its picture. Turning a plugin or skill on runs its document's callback (OnEnable), and
 * triggering a skill runs OnTrigger; a callback that throws is reported. Restore puts the state
 * read with a save back into the game.
 */
using System;
using CradleLoader.Addons.Adapters;
using CradleLoader.Addons.Authoring;
using CradleLoader.Addons.Catalog;
using CradleLoader.Addons.Definitions;
using CradleLoader.Addons.Runtime;
using HarmonyLib;
using nel;
using XX;

namespace CradleLoader.Addons
{
    internal static class AddonRuntime
    {
        /// <summary>Null until AddonsModule has read the documents.</summary>
        internal static AddonCatalog Catalog { get; set; }

        internal static AddonStateStore State { get; } = new AddonStateStore();

        internal static bool SetPluginObtained(string id, bool obtained)
        {
            ENHA.Enhancer enhancer = EnhancerOf(id);
            if (enhancer == null || API.GameBinding.Player == null) return false;
            // Obtain and Revoke answer false when the enhancer already is as asked, so the game's
            // state is read back instead.
            if (obtained) CLAPI.Game.Enhancers.Obtain(enhancer); else CLAPI.Game.Enhancers.Revoke(enhancer);
            if (CLAPI.Game.Enhancers.IsObtained(enhancer) != obtained) return false;
            State.SetObtained(id, obtained);
            if (!obtained) State.SetEnabled(id, false);
            return true;
        }

        internal static bool SetPluginEnabled(string id, bool enabled)
        {
            ENHA.Enhancer enhancer = EnhancerOf(id);
            if (enhancer == null || API.GameBinding.Player == null || enabled && !State.IsObtained(id)) return false;
            // Not enough free slots leaves the enhancer inactive.
            CLAPI.Game.Enhancers.SetActive(enhancer, enabled);
            if (CLAPI.Game.Enhancers.IsActive(enhancer) != enabled) return false;
            bool was = State.IsEnabled(id);
            State.SetEnabled(id, enabled);
            if (enabled && !was) RunOnEnable(Catalog.GetPlugin(id), "plugin " + id);
            return true;
        }

        internal static bool SetSkillObtained(string id, bool obtained)
        {
            SkillDefinition skill = Catalog?.GetSkill(id);
            if (skill == null || API.GameBinding.Player == null) return false;
            PrSkill game = GameSkillOf(skill);
            if (game == null) return false;
            if (obtained) CLAPI.Game.Skills.Obtain(game, State.IsEnabled(id)); else CLAPI.Game.Skills.Revoke(game);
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
            PrSkill game = GameSkillOf(skill);
            if (game != null) CLAPI.Game.Skills.SetEnabled(game, enabled);
            // The callback runs only on the change from off to on.
            if (enabled && !was) RunOnEnable(skill, "skill " + id);
            return true;
        }

        /// <summary>Runs the document's OnEnable with the id; a throw is reported.</summary>
        private static void RunOnEnable(AddonDefinition definition, string what)
        {
            try { (Catalog.CreateBehavior(definition) as AddonBehavior)?.Run(definition.Id); }
            catch (Exception e) { AddonDiagnostics.Report(e, "running OnEnable of Addons " + what); }
        }

        /// <summary>
        /// Learns every skill the item is the owner of (ConsumeOwnerItem) and that is not learned
        /// yet; false when there is none.
        /// </summary>
        internal static bool LearnFromOwnerItem(NelItem item)
        {
            bool learned = false;
            foreach (SkillDefinition skill in Catalog?.Skills ?? Array.Empty<SkillDefinition>())
                if (skill.Unlock == AddonSkillUnlockPolicy.ConsumeOwnerItem && !State.IsObtained(skill.Id)
                    && AliceItemCatalogAdapter.NativeKeyOfAddonId(Catalog, skill.ItemId) == item.key)
                    learned |= SetSkillObtained(skill.Id, true);
            return learned;
        }

        /// <summary>
        /// Puts the state read with a save into the game: the obtained plugins' enhancers (on
        /// again where they fit) and the learned skills. A plugin that no longer fits is off.
        /// </summary>
        internal static void Restore()
        {
            if (Catalog == null) return;
            foreach (PluginDefinition plugin in Catalog.Plugins)
            {
                if (State.IsObtained(plugin.Id) && !SetPluginObtained(plugin.Id, true)) State.SetObtained(plugin.Id, false);
                if (State.IsEnabled(plugin.Id) && !SetPluginEnabled(plugin.Id, true)) State.SetEnabled(plugin.Id, false);
            }
            foreach (SkillDefinition skill in Catalog.Skills)
                if (State.IsObtained(skill.Id)) SetSkillObtained(skill.Id, true);
        }

        private static ENHA.Enhancer EnhancerOf(string id)
            => Catalog?.GetPlugin(id) == null ? null : CLAPI.Game.Enhancers.Find(AddonsModule.EnhancerKeyPrefix + id);

        /// <summary>
        /// The game skill of an add-on skill, made on first use with id 65535 and its picture;
        /// null without the game's skill table or when a game skill of the game's own has that key.
        /// </summary>
        private static PrSkill GameSkillOf(SkillDefinition skill)
        {
            NDic<PrSkill> skills = SkillManager.getSkillDictionary();
            if (skills == null) return null;
            if (!skills.TryGetValue(skill.Id, out PrSkill game))
            {
                skills[skill.Id] = game = new PrSkill(skill.Id, ushort.MaxValue);
                NelItem owner = NelItem.GetById(AliceItemCatalogAdapter.NativeKeyOfAddonId(Catalog, skill.ItemId), true);
                AliceIconAtlas.SkillPicture(skill.Id, skill.Id, skill.IconImage, owner?.specific_icon_id ?? 0);
            }
            return game.id == ushort.MaxValue ? game : null;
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

    /// <summary>Using up the owner item of a skill not learned yet learns it.</summary>
    [HarmonyPatch(typeof(NelItem), nameof(NelItem.Use))]
    internal static class Patch_NelItem_Use_AddonSkills
    {
        [HarmonyPrefix]
        private static bool Prefix(NelItem __instance, ItemStorage Storage, int grade, ref int __result)
        {
            if (Storage == null || Storage.getCount(__instance, grade) <= 0 || !AddonRuntime.LearnFromOwnerItem(__instance)) return true;
            __result = Storage.Reduce(__instance, 1, grade);
            return false;
        }
    }

    /// <summary>
    /// Puts the add-on state read with a save into the game, after SaveRuntime has read it.
    /// </summary>
    [HarmonyPatch(typeof(COOK), "readBinaryContent", new Type[] { typeof(PixelLiner.PixelLinerLib.ByteArray), typeof(SVD.sFile), typeof(NelM2DBase) })]
    internal static class Patch_COOK_readBinaryContent_Addons
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(bool __result)
        {
            if (__result) CLAPI.Errors.Guard(AddonRuntime.Restore, "restoring the Addons state");
        }
    }
}
