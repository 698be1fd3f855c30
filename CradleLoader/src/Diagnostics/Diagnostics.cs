/*
 * The CradleLoader.Diagnostics namespace, which Save/SaveAPI.cs imports. No type of it is used
 * yet; the declaration makes the import resolve.
 */
namespace CradleLoader.Diagnostics
{
}
