/*
 * Base for plugins that find their data package by plugin GUID and receive a data-loaded callback.
 */
using BepInEx.Unity.Mono;
using CradleLoader.Loader.Packages;

namespace CradleLoader.Loader
{
    /// <summary>
    /// Base class for CL mods that can use CL's resource extensions.
    /// </summary>
    public abstract class CLMod : BaseUnityPlugin
    {
        /// <summary>
        /// The Plugin Data package this mod was loaded from, or null if none.
        /// </summary>
        public ModPackage Package => ModPackageRegistry.Find(Info.Metadata.GUID);

        /// <summary>
        /// Empty hook for subclasses to override; it runs only through InvokeDataLoaded.
        /// </summary>
        protected virtual void OnDataLoaded()
        {
        }

        internal void InvokeDataLoaded()
        {
            OnDataLoaded();
        }
    }
}
