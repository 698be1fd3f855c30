/*
 * What installing a package from a zip would do to the copy already in Mods/: add it, replace an
 * older one, replace the same version or replace a newer one.
 */
namespace CradleLoader.Loader.Packages
{
    // The install plan of one ZipPackage.
    internal enum ZipPackageAction
    {
        New,
        Update,
        Reinstall,
        Downgrade
    }
}
