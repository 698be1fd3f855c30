/*
 * The four directions of keyboard navigation. CuiNavigation passes the value as an int to the
 * game's aBtn.setNaviAim, so the values follow the game's aim order: left 0, top 1, right 2,
 * bottom 3.
 */
namespace CradleLoader.UI;

/// <summary>A direction of travel between controls, numbered as the game's aims.</summary>
public enum CuiDirection
{
    Left = 0,
    Up = 1,
    Right = 2,
    Down = 3,
}
