/*
 * The public face of NPC bodies: the loader's own ids ("citycaster.default", "citycaster.td",
 * "custom.basic", "noel.scripted", "shadow.noel") and those declared by [CnpcAutoRegistration]
 * classes. A spawned body starts hidden, with its default behavior and faction.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using CradleLoader.AI.Impl;

namespace CradleLoader.AI.Npc
{
    public sealed class NpcsAPI
    {
        internal NpcsAPI() { }

        public bool CanSpawn(string id) => NpcBodySpawner.CanSpawn(id);

        /// <summary>
        /// Spawns the NPC body on the current map; null when its provider refuses, for example a
        /// run actor already spawned in this scenario. An unknown id throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AINpc Spawn(string id) => NpcBodySpawner.Spawn(id, AIReplaceRegistry.OwnerOf(Assembly.GetCallingAssembly()));
    }
}
