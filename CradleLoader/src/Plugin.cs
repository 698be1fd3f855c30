/*
 * Boots the loader as a BepInEx plugin. Awake records the main thread, starts console buffering
 * and checks the game version, returning early on a mismatch; otherwise it installs error capture,
 * directories, the package loader, built-in texts and Harmony patches. Start then runs every
 * registry scan and module initialization in a fixed order, and Update and LateUpdate pump the
 * session runtime and per-frame module work. Each stage is wrapped so an exception is reported
 * under a short description rather than ending the stages after it.
 */
using System;
using BepInEx;
using BepInEx.Unity.Mono;
using CradleLoader.Infra;
using HarmonyLib;
using UnityEngine;

namespace CradleLoader;

[BepInPlugin("CradleLoader", "CradleLoader", "1.1.0")]
public class Plugin : BaseUnityPlugin {
    /// <summary>
    /// Assigned from the base plugin logger in Awake; other classes log through this static, so it
    /// is null until Awake has run.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Logger;
    /// <summary>
    /// Created only after the version check passes, so it stays null when the plugin disables
    /// itself.
    /// </summary>
    private Harmony harmony;

    /// <summary>
    /// Logged once, as the last step of Awake, so it only appears after the version check passed
    /// and patching finished.
    /// </summary>
    private const string Logo = "\r\n" +
        " ######   ########      ###     ########   ##        ########\r\n" +
        "##    ##  ##     ##    ## ##    ##     ##  ##        ##\r\n" +
        "##        ##     ##   ##   ##   ##     ##  ##        ##\r\n" +
        "##        ########   ##     ##  ##     ##  ##        ######\r\n" +
        "##        ##   ##    #########  ##     ##  ##        ##\r\n" +
        "##    ##  ##    ##   ##     ##  ##     ##  ##        ##\r\n" +
        " ######   ##     ##  ##     ##  ########   ########  ########\r\n" +
        "\r\n" +
        "               by the CradleLoader team · cradleloader.example";

    private void Awake() {
        // First, so that every later step and every callback that reaches us from a
        // native thread has a correct main thread to be measured against.
        CallbackRuntime.CaptureMainThread();
        Logger = base.Logger;

        // Before anything that could draw a LogBox, so that earlier warnings are kept.
        DevConsole.ConsoleLog.StartBuffering();

        var versionProblem = GameVersionGuard.Check();
        // A non-null message means a known mismatch: it is logged, a notice component is added to
        // show it, and the component disables itself, so Update and LateUpdate never run and Unity
        // does not call Start on a disabled component.
        if (versionProblem != null) {
            Logger.LogError($"[CradleLoader] {versionProblem}");
            gameObject.AddComponent<GameVersionNotice>();
            enabled = false;
            return;
        }
        // A null on either side means the version could not be read; this is only a warning and
        // loading carries on.
        if (GameVersionGuard.BuiltFor == null || GameVersionGuard.Running == null) {
            Logger.LogWarning($"[CradleLoader] Could not verify the game version (built for {GameVersionGuard.BuiltFor ?? "?"}, running {GameVersionGuard.Running ?? "?"}).");
        }

        // Before the entry points below: every one of them can call into log handling,
        // and the first error after it is the one worth keeping.
        Errors.ErrorCapture.Install();

        // Infrastructure whose failure nothing else in this method can work around.
        CLAPI.Errors.Guard(CLAPI.Paths.EnsureDirectories, "creating the CradleLoader directory structure");
        CLAPI.Errors.Guard(Loader.Packages.ModPackageLoader.Install, "installing the mod package loader");

        // Vanilla languages have no loose data file, so their built-in translations have
        // to go into the aggregate table by code before any of that language is read.
        Localization.BuiltinTexts.RegisterAll();

        // Every patch class is applied through this one instance, under one fixed Harmony id.
        harmony = new Harmony("CradleLoader");
        ApplyPatches();

        Logger.LogMessage(Logo);
    }

    // What has not applied is a feature this session uses, so it says so where the
    // player will look.
    private void ApplyPatches() {
        HarmonyPatchResult patched = HarmonyPatches.Apply(harmony, typeof(Plugin).Assembly);
        // Each failed patch class is reported with its exception and also logged by class name;
        // the summary line then counts applied classes against failures.
        foreach (HarmonyPatchFailure failure in patched.Failures) {
            CLAPI.Errors.Report(failure.Exception, $"applying patch {failure.PatchClass.Name}");
            Logger.LogError($"[CradleLoader] The feature owned by patch {failure.PatchClass.Name} is unavailable this session.");
        }
        Logger.LogMessage($"[CradleLoader] Applied {patched.AppliedClassCount} Harmony patch classes, {patched.Failures.Count} failed.");
    }
    /// <summary>
    /// The order is fixed: save, resource and text registries first, then the feature modules, then
    /// the attribute scans, and mod packages are told data is loaded only after all of these have
    /// run or been reported.
    /// </summary>
    private void Start() {
        CLAPI.Errors.Guard(Save.SaveRuntime.ScanAll, "registering [CLSaveData] classes");
        CLAPI.Errors.Guard(Res.Runtime.ResRuntime.Init, "initializing Res");
        CLAPI.Errors.Guard(Localization.ClangRegistryScanner.ScanAll, "registering .clang texts");
        CLAPI.Errors.Guard(Loader.CLManagementUI.RegisterButton, "adding the mod management button");
        CLAPI.Errors.Guard(UI.UiModule.Initialize, "initializing UI");
        CLAPI.Errors.Guard(Addons.AddonsModule.Initialize, "initializing Addons");
        CLAPI.Errors.Guard(Magic.MagicModule.Initialize, "initializing Magic");
        CLAPI.Errors.Guard(Map.MapModule.Initialize, "initializing Map");
        CLAPI.Errors.Guard(Particles.ParticlesModule.Initialize, "initializing Particles");
        CLAPI.Errors.Guard(AI.AIModule.Initialize, "initializing AI");
        CLAPI.Errors.Guard(Events.EventModule.Initialize, "scanning [CLEventCommand] methods");
        CLAPI.Errors.Guard(Map.Internal.MapRegistry.ScanAll, "scanning [CLCmap] and [CLCmapConnections] classes");
        CLAPI.Errors.Guard(Crafting.CraftingModule.Initialize, "scanning [CLCraftTable] classes");
        CLAPI.Errors.Guard(Settings.SettingsAttributeScanner.ScanAll, "scanning [CLSetting] declarations");
        CLAPI.Errors.Guard(Loader.Packages.ModPackageLoader.NotifyDataLoaded, "notifying mod packages that data is loaded");
        // Started last, after every registration above.
        CLAPI.Errors.Guard(() => StartCoroutine(UpdateCheck.Run()), "starting the update check");
    }

    /// <summary>
    /// Each call goes through Step, so a throw in the session pump still lets Magic and Map update
    /// this frame.
    /// </summary>
    private void Update() {
        Step(API.GameSessionRuntime.Pump, "GameSessionRuntime.Pump");
        Step(Magic.MagicModule.Update, "Magic.Update");
        Step(Map.MapModule.Update, "Map.Update");
        Step(Res.Runtime.ResRuntime.Pump, "Res.Pump");
    }

    /// <summary>
    /// Same isolation as Update: one failing late step does not skip drawing or map work.
    /// </summary>
    private void LateUpdate() {
        Step(API.GameSessionRuntime.PumpLate, "GameSessionRuntime.PumpLate");
        Step(Drawing.Internal.DrawingSurfaceRegistry.LateUpdate, "Drawing follow");
        Step(Map.MapModule.LateUpdate, "Map.LateUpdate");
    }

    // A throw in one step must not skip the steps after it.
    private static void Step(Action step, string what) {
        // The label, e.g. "Map.Update", names the failing step in the report; the exception is
        // swallowed and the step runs again next frame.
        try { step(); } catch (Exception e) { CLAPI.Errors.Report(e, what); }
    }
}
