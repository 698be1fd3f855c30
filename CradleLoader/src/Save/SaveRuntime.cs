/*
 * Keeps one instance of every [CLSaveData] class and stores it beside the game's save. ScanAll
 * registers the classes found in the loaded plugins; Get hands out the instance and registers a
 * marked class that the scan has not seen yet. When the game writes a save file, each instance is
 * written with SaveJson to <StateDir>/saves/<file index>/<id>.json; when the game reads a save
 * file, each instance is replaced by the one read back, or by a fresh one when that save holds no
 * block for it, and a new game starts every instance afresh. A block that cannot be written or
 * read is reported and does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using nel;
using PixelLiner.PixelLinerLib;

namespace CradleLoader.Save;

internal static class SaveRuntime
{
    private sealed class Entry(Type type, CLSaveDataAttribute attribute)
    {
        internal Type Type { get; } = type;
        internal CLSaveDataAttribute Attribute { get; } = attribute;
        internal object Instance { get; set; }
    }

    private static readonly Dictionary<Type, Entry> byType = new();
    private static readonly Dictionary<string, Entry> byId = new(StringComparer.Ordinal);

    /// <summary>Registers every [CLSaveData] class of the loaded plugins and mod packages.</summary>
    internal static void ScanAll()
    {
        int before = byType.Count;
        foreach ((Type type, CLSaveDataAttribute attribute) in CLAPI.Types.InPluginsWith<CLSaveDataAttribute>())
        {
            try { Register(type, attribute); }
            catch (Exception e) { CLAPI.Errors.Report(e, "registering save data " + type.FullName); }
        }
        Plugin.Logger.LogInfo($"[CradleLoader] Registered {byType.Count - before} [CLSaveData] classes.");
    }

    /// <summary>The live instance of a [CLSaveData] class.</summary>
    internal static T Get<T>() where T : class
    {
        if (!byType.TryGetValue(typeof(T), out Entry entry))
        {
            CLSaveDataAttribute attribute = typeof(T).GetCustomAttribute<CLSaveDataAttribute>()
                ?? throw new InvalidOperationException($"{typeof(T).FullName} has no [CLSaveData] attribute.");
            entry = Register(typeof(T), attribute);
        }
        return (T)entry.Instance;
    }

    private static Entry Register(Type type, CLSaveDataAttribute attribute)
    {
        if (byType.TryGetValue(type, out Entry known)) return known;
        if (string.IsNullOrEmpty(attribute.Id))
            throw new InvalidOperationException($"[CLSaveData] on {type.FullName} has an empty id.");
        if (byId.TryGetValue(attribute.Id, out Entry taken))
            throw new InvalidOperationException($"Save data id '{attribute.Id}' of {type.FullName} is already used by {taken.Type.FullName}.");
        Entry entry = new(type, attribute) { Instance = Fresh(type) };
        byType.Add(type, entry);
        byId.Add(attribute.Id, entry);
        return entry;
    }

    /// <summary>A new instance through the parameterless constructor, public or not.</summary>
    private static object Fresh(Type type) => Activator.CreateInstance(type, nonPublic: true);

    private static string DirectoryOf(int slot) => Path.Combine(CLAPI.Paths.StateDir, "saves", slot.ToString());

    /// <summary>The block's file; characters a file name cannot hold become '_'.</summary>
    private static string FileOf(string directory, string id)
    {
        char[] name = id.ToCharArray();
        char[] invalid = Path.GetInvalidFileNameChars();
        for (int i = 0; i < name.Length; i++)
            if (Array.IndexOf(invalid, name[i]) >= 0) name[i] = '_';
        return Path.Combine(directory, new string(name) + ".json");
    }

    /// <summary>Writes every instance for the save file with this index.</summary>
    internal static void WriteAll(int slot)
    {
        if (byType.Count == 0) return;
        string directory = DirectoryOf(slot);
        Directory.CreateDirectory(directory);
        foreach (Entry entry in byType.Values)
        {
            try
            {
                string file = FileOf(directory, entry.Attribute.Id);
                string temp = file + ".tmp";
                File.WriteAllBytes(temp, SaveJson.Serialize(entry.Instance, entry.Type));
                File.Move(temp, file, overwrite: true);
            }
            catch (Exception e) { CLAPI.Errors.Report(e, $"writing save data '{entry.Attribute.Id}'"); }
        }
    }

    /// <summary>Replaces every instance by the one stored for the save file with this index.</summary>
    internal static void ReadAll(int slot)
    {
        string directory = DirectoryOf(slot);
        foreach (Entry entry in byType.Values)
        {
            try
            {
                string file = FileOf(directory, entry.Attribute.Id);
                entry.Instance = File.Exists(file)
                    ? SaveJson.Deserialize(File.ReadAllBytes(file), entry.Type) ?? Fresh(entry.Type)
                    : Fresh(entry.Type);
            }
            catch (Exception e)
            {
                CLAPI.Errors.Report(e, $"reading save data '{entry.Attribute.Id}'");
                entry.Instance = Fresh(entry.Type);
            }
        }
    }

    /// <summary>Starts every instance afresh, for a new game.</summary>
    internal static void ResetAll()
    {
        foreach (Entry entry in byType.Values)
        {
            try { entry.Instance = Fresh(entry.Type); }
            catch (Exception e) { CLAPI.Errors.Report(e, $"resetting save data '{entry.Attribute.Id}'"); }
        }
    }
}

/// <summary>Writes the save data after the game wrote a save file successfully.</summary>
[HarmonyPatch(typeof(SVD), nameof(SVD.saveBinary), typeof(SVD.sFile), typeof(ByteArray))]
internal static class Patch_SVD_saveBinary_SaveData
{
    [HarmonyPostfix]
    private static void Postfix(string __result, SVD.sFile Sf)
    {
        // A null result is the game's success; a file without an index has no place to go.
        if (__result == null && Sf != null) SaveRuntime.WriteAll(Sf.index);
    }
}

/// <summary>Reads the save data back after the game read a save file successfully.</summary>
[HarmonyPatch(typeof(COOK), "readBinaryContent", new Type[] { typeof(ByteArray), typeof(SVD.sFile), typeof(NelM2DBase) })]
internal static class Patch_COOK_readBinaryContent_SaveData
{
    [HarmonyPostfix]
    private static void Postfix(bool __result, SVD.sFile Sf)
    {
        if (__result && Sf != null) SaveRuntime.ReadAll(Sf.index);
    }
}

/// <summary>A new game starts without save data.</summary>
[HarmonyPatch(typeof(COOK), nameof(COOK.newGame), typeof(NelM2DBase), typeof(bool))]
internal static class Patch_COOK_newGame_SaveData
{
    [HarmonyPostfix]
    private static void Postfix() => SaveRuntime.ResetAll();
}
