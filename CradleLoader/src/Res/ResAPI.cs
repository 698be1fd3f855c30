/*
 * The mod-facing entry of Res. For names the owner of a set of mounts; Mount adds a folder to it
 * and returns it, and Texture looks a path up through the mounts, highest priority first, loading
 * the first file found. Every path is checked with PathSandbox against its mount root, so a path
 * that leaves the root is refused rather than read. Texture loads at once and throws on failure;
 * Pxls returns a handle at once and loads the character on later frames through ResRuntime's pump,
 * settling the handle with its failure or its frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CradleLoader.Res.Mounts;
using CradleLoader.Res.Pxls;
using CradleLoader.Res.Runtime;
using UnityEngine;

namespace CradleLoader.Res
{
    /// <summary>
    /// Mod resources, reached through <c>CLAPI.Res</c>.
    /// </summary>
    public sealed class ResAPI
    {
        internal ResAPI() { }

        /// <summary>A new, empty set of mounts owned by <paramref name="owner"/>.</summary>
        public ModResources For(string owner)
        {
            if (string.IsNullOrEmpty(owner)) throw new ArgumentException("An owner is required.", nameof(owner));
            return new ModResources(owner);
        }
    }

    /// <summary>
    /// A loaded resource that stays alive until <see cref="IDisposable.Dispose"/>.
    /// </summary>
    public interface IResourceLease<out T> : IDisposable
    {
        T Value { get; }
    }

    /// <summary>
    /// One owner's mounted folders.
    /// </summary>
    public sealed class ModResources
    {
        private readonly List<KeyValuePair<string, int>> mounts = new List<KeyValuePair<string, int>>();

        internal ModResources(string owner)
        {
            Owner = owner;
        }

        public string Owner { get; }

        /// <summary>
        /// Adds <paramref name="root"/>; a higher priority is searched earlier, and equal
        /// priorities keep the order they were mounted in.
        /// </summary>
        public ModResources Mount(string root, int priority)
        {
            if (string.IsNullOrEmpty(root)) throw new ArgumentException("A root folder is required.", nameof(root));
            int at = mounts.FindIndex(m => m.Value < priority);
            mounts.Insert(at < 0 ? mounts.Count : at, new KeyValuePair<string, int>(root, priority));
            return this;
        }

        /// <summary>
        /// Loads the image file at <paramref name="path"/> (relative to a mount root) into a new
        /// texture named after its resource id. Throws when the path leaves a root, when no mount
        /// holds the file, or when the file is not an image.
        /// </summary>
        public IResourceLease<Texture2D> Texture(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("A path is required.", nameof(path));
            var id = new ResourceId(Owner, path);
            string full = Locate(id);
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false) { name = id.ToString() };
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(full)))
            {
                UnityEngine.Object.Destroy(texture);
                throw new InvalidDataException(id + ": " + full + " is not a PNG or JPEG image.");
            }
            return new Lease<Texture2D>(texture, UnityEngine.Object.Destroy);
        }

        /// <summary>
        /// A handle to the .pxls character at <paramref name="path"/>, read on the frames after this
        /// call by the game's own loader; once read, its frames go into the game's frame table
        /// under <paramref name="policy"/> and <paramref name="prefix"/>. The handle faults, with
        /// the cause, when the path leaves a root, when no mount holds the file, or when the file
        /// does not parse.
        /// </summary>
        public PxlsCharacterHandle Pxls(string path, FrameNamePolicy policy, string prefix = "")
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("A path is required.", nameof(path));
            var handle = new PxlsCharacterHandle(new ResourceId(Owner, path));
            ResRuntime.Enqueue(new PxlsLoad(this, handle, policy, prefix).Step);
            return handle;
        }

        /// <summary>
        /// The full path of the first mount holding <paramref name="id"/>'s file. Throws when the
        /// path leaves a root or when no mount holds the file.
        /// </summary>
        internal string Locate(ResourceId id)
        {
            foreach (KeyValuePair<string, int> mount in mounts)
            {
                string full = PathSandbox.Sanitize(mount.Key, Path.Combine(mount.Key, id.Path));
                if (full == null)
                    throw new UnauthorizedAccessException(id + ": the path leaves the mounted folder " + mount.Key + ".");
                if (File.Exists(full)) return full;
            }
            throw new FileNotFoundException(id + ": no mounted folder holds this file (" + mounts.Count + " mounted).", id.Path);
        }
    }

    /// <summary>
    /// Runs its release once, on the first Dispose.
    /// </summary>
    internal sealed class Lease<T> : IResourceLease<T>
    {
        private Action<T> release;

        internal Lease(T value, Action<T> release)
        {
            Value = value;
            this.release = release;
        }

        public T Value { get; }

        public void Dispose()
        {
            Action<T> r = release;
            release = null;
            r?.Invoke(Value);
        }
    }
}
