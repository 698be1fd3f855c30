/*
 * Reason codes attached to a mod package, with None for a package without a problem.
 */
namespace CradleLoader.Loader.Packages
{
    // Why a package cannot be installed.
    internal enum ModProblemKind
    {
        None,
        Manifest,
        IdConflict,
        Cycle,
        Install,
        MissingDependency,
        DependencyVersion,
        DependencyNotLoaded,
        Other,
        BrokenFile
    }
}
