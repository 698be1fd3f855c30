/*
 * Runs the AI subsystem's startup once. It loads the built-in behaviors embedded in this assembly
 * and checks their ids against the declared list, then loads .cai files from the config trees
 * folder, then from every other plugin assembly. Cross-behavior references are checked only after
 * all sources are loaded. It then registers NPCs, actors and factions, and applies the three patch
 * sets, each under its own labelled guard.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using CradleLoader.AI.Authoring;
using CradleLoader.AI.Npc;

namespace CradleLoader.AI;

internal static class AIModule
{
    static bool initialized;

    internal static void Initialize()
    {
        // The flag is set before any loading, so later or nested calls return here and do nothing.
        if (initialized)
        {
            return;
        }

        initialized = true;
        var own = typeof(AIModule).Assembly;
        CheckBuiltIns(BehaviorRepository.LoadEmbedded(own));
        LoadTrees(TreesDirectory);
        // Skips null entries, this assembly (already loaded above) and duplicate assemblies, so
        // each one loads at most once.
        foreach (var assembly in CLAPI.Modules.PluginAssemblies.Where(x => x is not null && x != own).Distinct())
        {
            CLAPI.Errors.Guard(() => BehaviorRepository.LoadEmbedded(assembly), $"loading .cai from '{assembly.GetName().Name}'");
        }
        // This runs after every source has loaded, so a tree may refer to a behavior from any
        // source.
        BehaviorRepository.CheckReferences();
        CnpcRegistry.ScanModules();
        AIActorRegistry.Initialize();
        AiFactions.Initialize();
        CLAPI.Errors.Guard(AIStepPatches.Apply, "applying AI step patches");
        CLAPI.Errors.Guard(AIReplacePatches.Apply, "applying AI replace patches");
        CLAPI.Errors.Guard(AIFactionPatches.Apply, "applying AI faction patches");
    }

    static void CheckBuiltIns(System.Collections.Generic.List<string> loaded)
    {
        var expected = new System.Collections.Generic.HashSet<string>(CaiBuiltInBehaviors.Ids, StringComparer.Ordinal);
        var loadedSet = new System.Collections.Generic.HashSet<string>(loaded, StringComparer.Ordinal);
        // The comparison ignores order. A mismatch is only logged, and startup goes on.
        if (expected.SetEquals(loadedSet))
        {
            return;
        }
        Plugin.Logger.LogError($"[CradleLoader.AI] Built-in behavior ids do not match CaiBuiltInBehaviors.Ids. Loaded: [{string.Join(", ", loadedSet)}]; declared: [{string.Join(", ", expected)}].");
    }

    internal static string TreesDirectory => Path.Combine(CLAPI.Paths.ConfigDir, "AI", "trees");

    static void LoadTrees(string directory)
    {
        // Creates the folder if it is missing, so enumeration works on first run. Subfolders are
        // searched too.
        Directory.CreateDirectory(directory);
        foreach (var file in Directory.EnumerateFiles(directory, "*.cai", SearchOption.AllDirectories))
        {
            BehaviorRepository.LoadFile(file);
        }
    }
}
