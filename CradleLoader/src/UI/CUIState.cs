/*
 * The lifecycle states of a CUIRuntime: Unbuilt until the first Show builds the window, then Shown
 * or Hidden with its controls kept, and Destroyed once closed for good.
 */
namespace CradleLoader.UI;

/// <summary>Where a <see cref="CUIRuntime"/> is in its window lifecycle.</summary>
public enum CUIState
{
    /// <summary>No controls exist; the next Show builds them.</summary>
    Unbuilt,

    /// <summary>Built and visible.</summary>
    Shown,

    /// <summary>Built but switched off; Show brings back the same controls.</summary>
    Hidden,

    /// <summary>Closed and unregistered; every further call throws.</summary>
    Destroyed,
}
