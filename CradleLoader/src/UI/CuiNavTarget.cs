/*
 * Wraps one of three navigation sources in a value type so a caller can pass buttons, button
 * containers and designer panels together. Nodes flattens whichever one is set into CuiNavigation
 * nodes that carry positions.
 */
using nel;
using XX;

namespace CradleLoader.UI;

/// <summary>
/// One widget for <see cref="CuiNavigation"/>: a button, a whole
/// <see cref="BtnContainer{aBtn}"/>, or a <see cref="Designer"/> panel. Implicit
/// conversions from all three let the caller spread them with <c>params</c>; a
/// container spreads through its slots, and a panel through its own
/// <see cref="UiBoxDesigner.BCon"/>.
/// </summary>
public readonly struct CuiNavTarget
{
    private readonly aBtn button;
    private readonly BtnContainer<aBtn> container;
    private readonly Designer panel;

    /// <summary>
    /// Each conversion sets exactly one field; a default instance has none set and produces no
    /// nodes.
    /// </summary>
    private CuiNavTarget(aBtn button, BtnContainer<aBtn> container, Designer panel)
    {
        this.button = button;
        this.container = container;
        this.panel = panel;
    }

    public static implicit operator CuiNavTarget(aBtn button)
    {
        return new CuiNavTarget(button, null, null);
    }

    public static implicit operator CuiNavTarget(BtnContainer<aBtn> container)
    {
        return new CuiNavTarget(null, container, null);
    }

    public static implicit operator CuiNavTarget(Designer panel)
    {
        return new CuiNavTarget(null, null, panel);
    }

    internal System.Collections.Generic.List<CuiNavigation.Node> Nodes()
    {
        var nodes = new System.Collections.Generic.List<CuiNavigation.Node>();
        // Container items use their slot position, while a single button and panel items use their
        // position in the window. Null slots are skipped.
        if (button != null) nodes.Add(new CuiNavigation.Node(
            button, CuiNavigation.PositionInWindow(button.transform)));
        else if (container != null) for (int i = 0; i < container.Length; i++)
        {
            aBtn item = container.Get(i);
            if (item != null) nodes.Add(new CuiNavigation.Node(
                item, CuiNavigation.SlotPosition(container, item)));
        }
        else if (panel != null && panel.BCon != null) for (int i = 0; i < panel.BCon.Length; i++)
        {
            aBtn item = panel.BCon.Get(i);
            if (item != null) nodes.Add(new CuiNavigation.Node(
                item, CuiNavigation.PositionInWindow(item.transform)));
        }
        return nodes;
    }
}
