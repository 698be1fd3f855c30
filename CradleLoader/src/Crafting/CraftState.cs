/*
 * Where a registry entry stands in the install: not yet placed, placed in the game's recipe
 * table, or dropped with a reason.
 */
namespace CradleLoader.Crafting;

internal enum CraftState
{
    Pending,
    Installed,
    Failed,
}
