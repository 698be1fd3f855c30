/*
 * Resolves assembly references for Cecil from a cache keyed by case-insensitive simple name,
 * falling back to the path lookup and reading the found file into memory. Read registers a
 * package's own assemblies up front, so references between them hit the cache. Every assembly read
 * through either route is disposed together by Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Mono.Cecil;

namespace CradleLoader.Preloader
{
    /// <summary>
    /// Where Cecil looks for the assemblies a type's reference points at.
    ///
    /// An assembly is found by its name through the given path lookup and
    /// read from its bytes, so no file stays locked.
    ///
    /// Resolving something that can't be found is not an error, it
    /// returns null for it. Misses are cached too, so a miss isn't
    /// retried package after package.
    /// </summary>
    internal sealed class ModAssemblyResolver : IAssemblyResolver, IDisposable
    {
        private readonly Func<string, string> pathOf;

        /// <summary>
        /// Every resolved assembly, by name, including what's read directly,
        /// so a package's assemblies are not read twice.
        ///
        /// Nothing resolved is kept too, so an assembly is not tried again
        /// when an earlier lookup already missed it.
        /// </summary>
        private readonly Dictionary<string, AssemblyDefinition> cache = new Dictionary<string, AssemblyDefinition>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Every assembly this resolver has read, through Read or Resolve, so that Dispose can
        /// release them all. The cache may lack some of them and may hold nulls.
        /// </summary>
        private readonly List<AssemblyDefinition> owned = new List<AssemblyDefinition>();

        internal ModAssemblyResolver(Func<string, string> pathOf)
        {
            this.pathOf = pathOf;
        }

        /// <summary>
        /// Reads an assembly from its bytes, so the reader has no lock on
        /// anything in the package it is inspecting.
        /// </summary>
        internal AssemblyDefinition Read(byte[] bytes)
        {
            AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(new MemoryStream(bytes), Parameters());

            owned.Add(assembly);

            // The first assembly read under a name keeps the cache slot, replacing a cached miss. A
            // later one with the same simple name is still owned and returned, but Resolve never hands it out.
            if (!cache.TryGetValue(assembly.Name.Name, out AssemblyDefinition held) || held == null)
            {
                cache[assembly.Name.Name] = assembly;
            }

            return assembly;
        }

        public AssemblyDefinition Resolve(AssemblyNameReference name)
        {
            return Resolve(name, null);
        }

        public AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
        {
            // A cached null counts as a hit, so a name that missed once returns null without the
            // path lookup running again. Version and public key are ignored.
            if (cache.TryGetValue(name.Name, out AssemblyDefinition hit))
            {
                return hit;
            }

            AssemblyDefinition result = null;

            // The given parameters are not used; every read uses this resolver's own parameters.
            string path = pathOf(name.Name);

            if (path != null && File.Exists(path))
            {
                try
                {
                    result = AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(path)), Parameters());

                    owned.Add(result);
                }
                catch (BadImageFormatException)
                {
                    // A file that isn't a readable assembly is treated like a missing one and is
                    // cached as null below.
                    result = null;
                }
            }

            cache[name.Name] = result;

            return result;
        }

        public void Dispose()
        {
            foreach (AssemblyDefinition assembly in owned)
            {
                assembly.Dispose();
            }

            owned.Clear();
            cache.Clear();
        }

        private ReaderParameters Parameters()
        {
            // Naming this resolver on every read routes nested references back through the same
            // cache. Immediate mode loads all metadata during the read rather than on demand.
            return new ReaderParameters { AssemblyResolver = this, ReadingMode = ReadingMode.Immediate };
        }
    }
}
