using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using CradleLoader.Map.Authoring;
using CradleLoader.Res;
using HarmonyLib;
using m2d;
using nel;
using PixelLiner;
using UnityEngine;
using XX;

namespace CradleLoader.Map.Internal
{
    // Answers the lookup for an entry the building phase never created: new map images.
    [HarmonyPatch(typeof(M2ImageAtlas), nameof(M2ImageAtlas.prepareChipImageDirectory), new Type[] { typeof(string), typeof(bool) })]
    internal static class Patch_M2ImageAtlas_prepareChipImageDirectory_MapCustomImages
    {
        [HarmonyPrefix]
        private static void Prefix(M2ImageAtlas __instance, string dirname)
        {
            try { MapCustomImages.OnPrepareDirectory(__instance, dirname); }
            catch (Exception e) { CLAPI.Errors.Report(e, "CradleLoader.Map custom map images"); }
        }
    }

    // Picture elements that refer to a file bundled with a mod.
    internal static class MapCustomImages
    {
        private const string Tag = "[CradleLoader.Map]";
        internal const uint FirstId = 0x10000;
        private const string DirectoryPrefix = "cl_img_";
        private const string ImageName = "image";
        private const string TableFileName = "map-images.txt";
        // The value of COMPLETE in PxlCharacter.load_phase.
        private const int LoadPhaseComplete = 128;
        private const int MaxImageSize = 2048;

        private static uint nextId = FirstId;
        private static Dictionary<string, uint> ids;
        private static Dictionary<uint, string> keys;
        private sealed class Registration
        {
            internal uint Id;
            internal PxlCharacter Character;
            internal MImage Image;
            internal IResourceLease<Texture2D> Texture;
        }

        private static readonly Dictionary<uint, Registration> registered = new Dictionary<uint, Registration>();
        private static readonly Dictionary<string, string> failed = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<Assembly, ModResources> resources = new Dictionary<Assembly, ModResources>();
        private static readonly HashSet<string> reported = new HashSet<string>(StringComparer.Ordinal);
        private static M2DBase world;
        private static FieldInfo imageTextureField;
        private static FieldInfo sequenceFramesField;
        private static FieldInfo loadPhaseField;

        private static string TablePath
        {
            get { return Path.Combine(CLAPI.Paths.StateDir, TableFileName); }
        }

        // Rewrites the picture elements a single map file refers to, before it is compiled.
        internal static void Apply(M2DBase m2d, CmapDocument document, Assembly owner)
        {
            foreach (var layer in document.Layers)
                layer.Elements.RemoveAll(element =>
                {
                    if (!CmapImageSource.IsModImage(element.Image)) return false;
                    string error;
                    var registration = owner == null ? Fail("the map has no owning mod to read Res files from", out error) : Register(m2d, owner, element.Image, out error);
                    if (registration != null)
                    {
                        element.Image = SourceOf(registration.Id);
                        return false;
                    }
                    ReportOnce(OwnerNameOf(owner), document.Key + "|" + element.Image, Tag + " Map '" + document.Key + "': picture '" + element.Image + "' is skipped: " + error);
                    return true;
                });
        }

        // Called for every chip-image directory the game is about to read.
        internal static void OnPrepareDirectory(M2ImageAtlas atlas, string dirname)
        {
            uint id;
            if (!TryParseDirectory(dirname, out id)) return;
            var m2d = atlas is null ? null : atlas.M2D;
            if (m2d is null) return;
            BeginWorld(m2d);
            if (registered.ContainsKey(id)) return;
            LoadTable();
            string source;
            if (!keys.TryGetValue(id, out source)) { LogOnce("dir|" + dirname, Tag + " Map image folder '" + dirname + "' is not listed in " + TablePath + "; its pictures are skipped."); return; }
            if (failed.ContainsKey(source)) return;
            int colon = source.LastIndexOf(':');
            string assemblyName = source.Substring(0, colon);
            string path = "res:" + source.Substring(colon + 1);
            Assembly owner = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, assemblyName, StringComparison.Ordinal));
            string error;
            if (owner == null) { error = "that mod is not loaded."; failed[source] = error; }
            else if (Register(m2d, owner, path, out error) != null) return;
            ReportOnce(assemblyName, "dir|" + dirname, Tag + " Picture '" + path + "' from " + assemblyName + " is skipped: " + error);
        }

        // Registrations end with the world they were made for.
        internal static void OnWorldDestructing(M2DBase owner)
        {
            if (ReferenceEquals(world, owner)) ReleaseWorld();
        }

        private static Registration Register(M2DBase m2d, Assembly owner, string image, out string error)
        {
            string path;
            if (!CmapImageSource.TryGetModPath(image, out path, out error)) return null;
            BeginWorld(m2d);
            LoadTable();
            string key = owner.GetName().Name + ":" + path;
            uint id;
            Registration existing;
            if (ids.TryGetValue(key, out id) && registered.TryGetValue(id, out existing))
                return existing;
            string recorded;
            if (failed.TryGetValue(key, out recorded)) return Fail(recorded, out error);
            IResourceLease<Texture2D> lease;
            try { lease = ResourcesOf(owner).Texture(path); }
            catch (Exception e) { return Remember(key, "cannot read " + image + " from " + CLAPI.Paths.DefaultResRootOf(owner) + ": " + e.Message, out error); }
            var texture = lease.Value;
            if (texture.width > MaxImageSize || texture.height > MaxImageSize)
            { lease.Dispose(); return Remember(key, "the image is " + texture.width + "x" + texture.height + " pixels; map images can be at most " + MaxImageSize + "x" + MaxImageSize + ".", out error); }
            try
            {
                var created = Create(m2d, IdOf(key), lease);
                registered[created.Id] = created;
                return created;
            }
            catch (Exception e) { lease.Dispose(); return Remember(key, "registering the image failed: " + e.Message, out error); }
        }

        private static Registration Remember(string key, string message, out string error)
        {
            failed[key] = message;
            return Fail(message, out error);
        }

        private static Registration Create(M2DBase m2d, uint id, IResourceLease<Texture2D> lease)
        {
            var texture = lease.Value;
            int width = texture.width, height = texture.height;
            string directory = DirectoryPrefix + id.ToString(CultureInfo.InvariantCulture);
            var character = new PxlCharacter("CradleLoader_MapImage_" + id.ToString(CultureInfo.InvariantCulture), false);
            var pxlImage = new PxlImage(character, null) { type = 0, width = width, height = height };
            ImageTextureField().SetValue(pxlImage, texture);
            var pose = new PxlPose(character) { title = directory, width = width, height = height };
            var sequence = new PxlSequence(pose, 0, null) { width = width, height = height };
            pose.ASq[0] = sequence;
            var frame = new PxlFrame(sequence, null) { name = directory };
            var layer = new PxlLayer(frame) { name = ImageName, type = 0 };
            layer.Img = pxlImage;
            frame.ALay = new PxlLayer[] { layer };
            SequenceFramesField().SetValue(sequence, new PxlFrame[] { frame });
            character.createFromOther(new PxlPose[] { pose }, new Dictionary<PxlImage.PxlImageId, PxlImage> { { pxlImage.idkey, pxlImage } });
            var phase = LoadPhaseField();
            phase.SetValue(character, Enum.ToObject(phase.FieldType, LoadPhaseComplete));
            var images = m2d.IMGS;
            var image = new M2ChipImage(images, directory + "/", ImageName) { iwidth = width, iheight = height, horizony = height / 2, chip_id = id };
            image.setMeta(images.getCImgMeta(ushort.MaxValue));
            image.mesh_type = 1;
            image.fineWH();
            image.Aconfig = new byte[image.clms * image.rows];
            image.refineConfig();
            images.FixId(images.assignNewImage(image, false), false, false);
            // The atlas and the character live until the world is torn down.
            var mimage = new MImage(texture);
            images.Atlas.APxcEntry.Add(new M2ImageAtlas.AtlasPxcEntry(character, directory, directory, mimage, null));
            return new Registration { Id = id, Character = character, Image = mimage, Texture = lease };
        }

        private static Registration Fail(string message, out string error)
        {
            error = message;
            return null;
        }

        // The picture a map file stores for a registered image.
        private static string SourceOf(uint id)
        {
            string text = id.ToString(CultureInfo.InvariantCulture);
            return DirectoryPrefix + text + "/" + ImageName + ".png#" + text;
        }

        // A folder this feature can have been asked for: exactly a generated one.
        private static bool TryParseDirectory(string dirname, out uint id)
        {
            id = 0;
            if (dirname == null || !dirname.StartsWith(DirectoryPrefix, StringComparison.Ordinal) || !dirname.EndsWith("/", StringComparison.Ordinal)) return false;
            return uint.TryParse(dirname.Substring(DirectoryPrefix.Length, dirname.Length - DirectoryPrefix.Length - 1), NumberStyles.None, CultureInfo.InvariantCulture, out id) && id >= FirstId;
        }

        // A skipped image is reported once, to the mod whose map it skips.
        private static void ReportOnce(string owner, string key, string message)
        {
            if (reported.Add(key)) CradleLoader.Errors.ErrorLog.ReportContent(owner, message);
        }

        // Logged once, for a folder no mod can be named for.
        private static void LogOnce(string key, string message)
        {
            if (reported.Add(key)) Plugin.Logger.LogError(message);
        }

        private static string OwnerNameOf(Assembly assembly)
        {
            return assembly == null ? null : Loader.ModulesAPI.ModNameOf(assembly) ?? assembly.GetName().Name;
        }

        // A mod's images go in its own folder, mounted like every other compiled resource.
        private static ModResources ResourcesOf(Assembly owner)
        {
            ModResources mod;
            if (!resources.TryGetValue(owner, out mod))
            {
                mod = CLAPI.Res.For(owner.GetName().Name + "#map").Mount(CLAPI.Paths.DefaultResRootOf(owner), 0);
                resources[owner] = mod;
            }
            return mod;
        }

        private static void BeginWorld(M2DBase m2d)
        {
            if (ReferenceEquals(world, m2d)) return;
            ReleaseWorld();
            world = m2d;
        }

        private static void ReleaseWorld()
        {
            foreach (var b in registered.Values)
            {
                try { MTRX.releaseMI(b.Character, true, false); }
                catch (Exception e) { Plugin.Logger.LogWarning(Tag + " Releasing map image " + b.Id + " failed: " + e.Message); }
                b.Texture.Dispose();
            }
            registered.Clear();
            failed.Clear();
            world = null;
        }

        // ---- persistence of the key -> id mapping

        private static void LoadTable()
        {
            if (ids != null) return;
            ids = new Dictionary<string, uint>(StringComparer.Ordinal);
            keys = new Dictionary<uint, string>();
            string path = TablePath;
            if (!File.Exists(path)) return;
            foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                int cut = line.LastIndexOf('=');
                string key = cut > 0 ? line.Substring(0, cut).Trim() : "";
                uint id;
                if (key.IndexOf(':') <= 0 || !uint.TryParse(line.Substring(cut + 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out id) || id < FirstId)
                { Plugin.Logger.LogWarning(Tag + " Skipping a malformed line in " + path + ": " + line); continue; }
                if (ids.ContainsKey(key) || keys.ContainsKey(id))
                {
                    Plugin.Logger.LogWarning(Tag + " '" + line + "' repeats a key or id in " + path + "; keeping the first.");
                    continue;
                }
                ids[key] = id;
                keys[id] = key;
                nextId = Math.Max(nextId, id + 1);
            }
        }

        private static uint IdOf(string key)
        {
            LoadTable();
            uint id;
            if (ids.TryGetValue(key, out id)) return id;
            id = nextId++;
            ids[key] = id;
            keys[id] = key;
            SaveTable();
            return id;
        }

        private static void SaveTable()
        {
            string path = TablePath;
            try
            {
                var text = new StringBuilder();
                text.Append("# CradleLoader: map image (mod assembly:Res path) -> image id used in TMAP files.\r\n");
                text.Append("# Map files store the ids, so this list is append-only: a key keeps its id forever. Do not edit.\r\n");
                foreach (var pair in ids.OrderBy(p => p.Value))
                    text.Append(pair.Key).Append('=').Append(pair.Value.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string temp = path + ".tmp";
                File.WriteAllText(temp, text.ToString(), new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            catch (Exception e) { CLAPI.Errors.Report(e, "saving the map image id table to " + path); }
        }

        // ---- reflection onto the three members the technique needs

        private static FieldInfo ImageTextureField()
        {
            return imageTextureField ?? (imageTextureField = RequireField(typeof(PxlImage), "I"));
        }

        private static FieldInfo SequenceFramesField()
        {
            return sequenceFramesField ?? (sequenceFramesField = RequireField(typeof(PxlSequence), "AFrm"));
        }

        private static FieldInfo LoadPhaseField()
        {
            if (loadPhaseField != null) return loadPhaseField;
            var field = RequireField(typeof(PxlCharacter), "load_phase");
            if (!field.FieldType.IsEnum || Enum.GetName(field.FieldType, Enum.ToObject(field.FieldType, LoadPhaseComplete)) != "COMPLETE")
                throw new InvalidOperationException("PxlCharacter.load_phase has no COMPLETE = " + LoadPhaseComplete + " in this game version.");
            return loadPhaseField = field;
        }

        private static FieldInfo RequireField(Type type, string name)
        {
            return type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) ?? throw new InvalidOperationException(type.Name + "." + name + " was not found in this game version.");
        }
    }
}
