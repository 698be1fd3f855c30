/*
 * Wraps the game's state-changing methods in Enter and Exit calls on watch objects, so that each
 * watch can notice changes to its own area: night and weather, locale, money, volume, music, the
 * focused quest, items and enhancers, skills, key input and actors. WriteTargets gathers the
 * methods to patch by name, and each patch class pairs a prefix with a finalizer. New games and
 * save loading are wrapped in a rebuild window on GameStateWatch. The prepared getter of MTRX
 * signals GameSessionRuntime when assets are ready.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CradleLoader.API;
using HarmonyLib;
using nel;
using nel.mgm.dojo;
using XX;

namespace CradleLoader.API.Patch;

internal static class WriteTargets
{
    /// <summary>
    /// Yields the type's own declared methods whose names are listed, skipping abstract,
    /// open-generic and bodiless ones, which Harmony cannot patch. Every overload of a listed name
    /// is returned, a null type yields nothing, and names that match no method are ignored.
    /// </summary>
    internal static IEnumerable<MethodBase> Declared(Type type, params String[] names)
    {
        if (type == null) yield break;
        // Ordinal comparison makes names match exactly and case-sensitively.
        HashSet<String> wanted = new HashSet<String>(names, StringComparer.Ordinal);
        foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type))
            if (wanted.Contains(method.Name) && !method.IsAbstract && !method.ContainsGenericParameters && method.GetMethodBody() != null)
                yield return method;
    }

    /// <summary>
    /// Returns the setter of each listed property only when that setter is declared on the type
    /// itself rather than inherited; missing setters are skipped.
    /// </summary>
    internal static IEnumerable<MethodBase> Setters(Type type, params String[] properties)
    {
        foreach (String property in properties)
        {
            MethodInfo setter = AccessTools.PropertySetter(type, property);
            if (setter != null && setter.DeclaringType == type) yield return setter;
        }
    }
}

[HarmonyPatch]
static class Patch_COOK_Rebuild_StateWatch
{
    static IEnumerable<MethodBase> TargetMethods() => WriteTargets.Declared(typeof(COOK), nameof(COOK.newGame), nameof(COOK.readBinaryContent));
    [HarmonyPrefix] static void Prefix() => GameStateWatch.BeginRebuild();
    /// <summary>
    /// The finalizer runs even if newGame or readBinaryContent throws, so the rebuild window that
    /// the prefix opened is always closed.
    /// </summary>
    [HarmonyFinalizer] static void Finalizer() => GameStateWatch.EndRebuild();
}

[HarmonyPatch(typeof(MTRX), nameof(MTRX.prepared), MethodType.Getter)]
static class Patch_MTRX_prepared_Ready
{
    /// <summary>
    /// Runs on every read of prepared that returns true, not only the first, so OnAssetsReady can
    /// be reached many times.
    /// </summary>
    [HarmonyPostfix]
    static void Postfix(Boolean __result) { if (__result) GameSessionRuntime.OnAssetsReady(); }
}

[HarmonyPatch]
static class Patch_NightController_Writes_StateWatch
{
    static IEnumerable<MethodBase> TargetMethods() => WriteTargets.Declared(typeof(NightController),
        nameof(NightController.clearWithoutNightLevel), nameof(NightController.clearWeather), nameof(NightController.clear),
        nameof(NightController.SummonerDefeated), nameof(NightController.weatherShuffle), nameof(NightController.addAdditionalDangerLevel),
        nameof(NightController.setAdditionalDangerLevelManual), nameof(NightController.readBinaryFrom), nameof(NightController.initTemporaryWeather),
        nameof(NightController.applyWeatherDebug), nameof(NightController.applyDangerousFromEvent), nameof(NightController.changeTo),
        nameof(NightController.fineLevel));
    /// <summary>
    /// Every watch below follows this pattern through its shared Instance. Because Exit is a
    /// finalizer, it runs whether the method returns or throws, so every Enter is paired with an
    /// Exit.
    /// </summary>
    [HarmonyPrefix] static void Prefix() => WorldStateWatch.Instance.Enter();
    [HarmonyFinalizer] static void Finalizer() => WorldStateWatch.Instance.Exit();
}

[HarmonyPatch]
static class Patch_TX_Locale_StateWatch
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        // CFG.readBinary is also patched by the volume watch. Harmony applies both patches to it,
        // so loading the config enters both LocaleWatch and VolumeWatch.
        foreach (MethodBase method in WriteTargets.Declared(typeof(TX), nameof(TX.changeFamily), nameof(TX.reloadTx))) yield return method;
        foreach (MethodBase method in WriteTargets.Declared(typeof(CFG), nameof(CFG.readBinary))) yield return method;
    }
    [HarmonyPrefix] static void Prefix() => LocaleWatch.Instance.Enter();
    [HarmonyFinalizer] static void Finalizer() => LocaleWatch.Instance.Exit();
}

[HarmonyPatch]
static class Patch_CoinEntry_Writes_StateWatch
{
    static IEnumerable<MethodBase> TargetMethods() => WriteTargets.Declared(typeof(CoinEntry), nameof(CoinEntry.newGame), nameof(CoinEntry.Add), nameof(CoinEntry.Reduce), nameof(CoinEntry.Clear), nameof(CoinEntry.Set), nameof(CoinEntry.readBinaryFrom));
    [HarmonyPrefix] static void Prefix() => MoneyWatch.Instance.Enter();
    [HarmonyFinalizer] static void Finalizer() => MoneyWatch.Instance.Exit();
}

[HarmonyPatch]
static class Patch_SND_Volume_StateWatch
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        // Setters are taken only where SND itself declares them. The config screen's
        // changeConfigValue and config loading are included as well.
        foreach (MethodBase method in WriteTargets.Setters(typeof(SND), nameof(SND.volume), nameof(SND.voice_volume), nameof(SND.bgm_volume), nameof(SND.master_volume))) yield return method;
        foreach (MethodBase method in WriteTargets.Declared(typeof(UiCFG), nameof(UiCFG.changeConfigValue))) yield return method;
        foreach (MethodBase method in WriteTargets.Declared(typeof(CFG), nameof(CFG.readBinary))) yield return method;
    }
    [HarmonyPrefix] static void Prefix() => VolumeWatch.Instance.Enter();
    [HarmonyFinalizer] static void Finalizer() => VolumeWatch.Instance.Exit();
}

[HarmonyPatch]
static class Patch_BGM_Writes_StateWatch
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        // initBgm and the inner BgmPlayer type are looked up by string. If Inner finds no
        // BgmPlayer, Declared receives null and yields nothing, and only the BGM methods are
        // patched.
        foreach (MethodBase method in WriteTargets.Declared(typeof(BGM), nameof(BGM.replace), "initBgm", nameof(BGM.runBGM))) yield return method;
        foreach (MethodBase method in WriteTargets.Declared(AccessTools.Inner(typeof(BGM), "BgmPlayer"), "releaseSheets")) yield return method;
    }
    [HarmonyPrefix] static void Prefix() => MusicWatch.Instance.Enter();
    [HarmonyFinalizer] static void Finalizer() => MusicWatch.Instance.Exit();
}

[HarmonyPatch]
static class Patch_QuestTracker_Focus_StateWatch
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        // updateQuest and remove are also patched by the quest callbacks, and Harmony stacks these
        // prefixes and finalizers on the same methods. The quest card's click handler is included
        // alongside the tracker's own methods.
        foreach (MethodBase method in WriteTargets.Declared(typeof(QuestTracker), nameof(QuestTracker.newGame), nameof(QuestTracker.readBinaryFrom), nameof(QuestTracker.updateQuest), nameof(QuestTracker.remove), nameof(QuestTracker.ProgressAnounce), nameof(QuestTracker.setFocusedQuest))) yield return method;
        foreach (MethodBase method in WriteTargets.Declared(typeof(UiQuestCard), nameof(UiQuestCard.fnClickTrackingStart))) yield return method;
    }
    [HarmonyPrefix] static void Prefix() => FocusedQuestWatch.Instance.Enter();
    [HarmonyFinalizer] static void Finalizer() => FocusedQuestWatch.Instance.Exit();
}

[HarmonyPatch]
static class Patch_Enhancer_Writes_StateWatch
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (MethodBase method in WriteTargets.Declared(typeof(ItemStorage), nameof(ItemStorage.Add), nameof(ItemStorage.Reduce), nameof(ItemStorage.readBinaryFrom), nameof(ItemStorage.clearAllItems), nameof(ItemStorage.fineRows), nameof(ItemStorage.AddInfo), nameof(ItemStorage.copyFrom), nameof(ItemStorage.changeGradeForPrecious))) yield return method;
        // The nested ObtainInfo type is listed separately because Declared returns only methods
        // declared on the given type, so its changeGradeForPrecious would otherwise be missed.
        foreach (MethodBase method in WriteTargets.Declared(typeof(ItemStorage.ObtainInfo), nameof(ItemStorage.ObtainInfo.changeGradeForPrecious))) yield return method;
        foreach (MethodBase method in WriteTargets.Declared(typeof(ENHA), nameof(ENHA.attachEnhancer), nameof(ENHA.fineEnhancerStorage), nameof(ENHA.newGame))) yield return method;
    }
    [HarmonyPrefix] static void Prefix() => EnhancerStateWatch.Instance.Enter();
    [HarmonyFinalizer] static void Finalizer() => EnhancerStateWatch.Instance.Exit();
}

[HarmonyPatch]
static class Patch_Skill_Writes_StateWatch
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (MethodBase method in WriteTargets.Declared(typeof(PrSkill), nameof(PrSkill.Obtain), nameof(PrSkill.ReleaseObtain), nameof(PrSkill.Show))) yield return method;
        // The enabled setter is included only if PrSkill declares it. UI handlers and the dojo's
        // learnSkill are covered next to the skill manager's new-game and load paths.
        foreach (MethodBase method in WriteTargets.Setters(typeof(PrSkill), nameof(PrSkill.enabled))) yield return method;
        foreach (MethodBase method in WriteTargets.Declared(typeof(SkillManager), nameof(SkillManager.newGame), nameof(SkillManager.readBinaryFrom))) yield return method;
        foreach (MethodBase method in WriteTargets.Declared(typeof(UiSkillManageBox), nameof(UiSkillManageBox.fnSkillEnableChanged), nameof(UiSkillManageBox.fnClickCheckboxEnable), nameof(UiSkillManageBox.fnClickManipRow), nameof(UiSkillManageBox.deactivateManip))) yield return method;
        foreach (MethodBase method in WriteTargets.Declared(typeof(MgmDojo), nameof(MgmDojo.learnSkill))) yield return method;
    }
    [HarmonyPrefix] static void Prefix() => SkillStateWatch.Instance.Enter();
    [HarmonyFinalizer] static void Finalizer() => SkillStateWatch.Instance.Exit();
}

[HarmonyPatch]
static class Patch_KEY_Writes_StateWatch
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        // Input state is watched through KEY's press and clear methods and through
        // IN.clearKeyState.
        foreach (MethodBase method in WriteTargets.Declared(typeof(KEY), nameof(KEY.updatePressing), nameof(KEY.clearPress), nameof(KEY.clearPushDown), nameof(KEY.clearMagicPushDown), nameof(KEY.clearMenuPushDown), nameof(KEY.clearArrowPD), nameof(KEY.clearAttackPushDown), nameof(KEY.holdArrowInput), nameof(KEY.clearCancelPushDown))) yield return method;
        foreach (MethodBase method in WriteTargets.Declared(typeof(IN), nameof(IN.clearKeyState))) yield return method;
    }
    [HarmonyPrefix] static void Prefix() => InputWatch.Instance.Enter();
    [HarmonyFinalizer] static void Finalizer() => InputWatch.Instance.Exit();
}

[HarmonyPatch]
static class Patch_Actor_Writes_StateWatch
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        // applyHpDamage is patched on M2Attackable itself, so an override in a subclass reaches
        // this patch only if it calls the base method.
        foreach (MethodBase method in WriteTargets.Declared(typeof(m2d.M2Attackable), nameof(m2d.M2Attackable.applyHpDamage))) yield return method;
        foreach (MethodBase method in WriteTargets.Declared(typeof(PR), nameof(PR.changeState), nameof(PR.cureHp), nameof(PR.appear), nameof(PR.recoverFromGameOver), nameof(PR.executeScapecatRespawn), nameof(PR.debugSetHp))) yield return method;
        foreach (MethodBase method in WriteTargets.Declared(typeof(PRNoel), nameof(PRNoel.newGame), nameof(PRNoel.readBinaryFrom))) yield return method;
        foreach (MethodBase method in WriteTargets.Declared(typeof(NelEnemy), nameof(NelEnemy.changeState), nameof(NelEnemy.changeStateToDie), nameof(NelEnemy.prepareVanish), nameof(NelEnemy.initDeathEffect), nameof(NelEnemy.cureHp), nameof(NelEnemy.addHpWithAbsorbing), nameof(NelEnemy.quitOverDrive))) yield return method;
    }
    /// <summary>
    /// Unlike the other watches, this one is given the patched instance, so changes are tracked per
    /// actor. __instance is typed Object so that one patch fits M2Attackable, PR, PRNoel and
    /// NelEnemy.
    /// </summary>
    [HarmonyPrefix] static void Prefix(Object __instance) => ActorStateWatch.Enter(__instance);
    [HarmonyFinalizer] static void Finalizer(Object __instance) => ActorStateWatch.Exit(__instance);
}
