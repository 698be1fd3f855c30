/*
 * The three moments of a map's own event mechanism a binding can run at: the map's load block,
 * and the stand and check blocks of a label point.
 */
namespace CradleLoader.Map.Scripts
{
    /// <summary>When a map event runs.</summary>
    public enum MapEventTrigger
    {
        /// <summary>The player enters the map; takes no label point.</summary>
        Enter,

        /// <summary>The player stands on the label point.</summary>
        Stand,

        /// <summary>The player checks the label point.</summary>
        Check,
    }
}
