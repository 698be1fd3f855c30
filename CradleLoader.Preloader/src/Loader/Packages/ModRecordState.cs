/*
 * States a mod package record can have: disabled, invalid, failed or installed.
 */
namespace CradleLoader.Loader.Packages
{
    internal enum ModRecordState
    {
        Disabled,
        Invalid,
        Failed,
        Installed
    }
}
