/*
 * What the loader made of a mod package at run time: waiting for its plugin, loaded, or the reason
 * it is not running. The names are printed in messages and in the load summary.
 */
namespace CradleLoader.Loader
{
    /// <summary>Run-time state of a discovered mod package.</summary>
    public enum ModPackageState
    {
        /// <summary>Installed; its plugin has not been loaded yet.</summary>
        Pending,
        /// <summary>Its plugin was loaded by the chainloader.</summary>
        Loaded,
        /// <summary>Disabled by the user.</summary>
        Disabled,
        /// <summary>Refused: a bad manifest or an id taken by another package.</summary>
        Invalid,
        /// <summary>Its install or load failed.</summary>
        Failed,
        /// <summary>Installed, but its plugin was not loaded (a dependency was missing or refused).</summary>
        NotLoaded
    }
}
