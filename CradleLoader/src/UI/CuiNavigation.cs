/*
 * Wires keyboard navigation between two sets of buttons by where they sit. Each CuiNavTarget
 * yields Nodes, each a button paired with its position in the outermost designer. Edge keeps the
 * nodes on the boundary that faces the direction of travel. Nearest then picks, for each of those
 * nodes, the best-aligned node on the other side's facing edge, and setNaviAim records that choice
 * on the game button. Link writes both directions, Set writes only the outgoing one, and Block
 * makes an edge aim at itself. SlotPosition adds a carrier grid slot offset, rebuilt from the
 * carrier's layout fields, to the position that PositionInWindow sums.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using XX;

namespace CradleLoader.UI;

/// <summary>
/// Connects the controls built by one <see cref="ICUI"/> at an edge across the boundary to those built by
/// another, by setting the game's button navigation targets on the buttons along the facing edges.
/// </summary>
public static class CuiNavigation
{
    /// <summary>Designer units in which two edge buttons count as the same edge.</summary>
    private const float EdgeTolerance = .03125f;

    /// <summary>
    /// Links both directions: <paramref name="from"/>'s outer edge in <paramref name="direction"/> forwards to
    /// <paramref name="to"/>'s nearest inner edge, and back. This is what the arrow keys use either way.
    /// </summary>
    public static void Link(CuiNavTarget from, CuiDirection direction, CuiNavTarget to)
    {
        // The return path uses the opposite direction from the target's facing edge: linking Right
        // pairs from's rightmost buttons with to's leftmost ones.
        CuiDirection back = Opposite(direction);
        List<Node> forward = Edge(from.Nodes(), direction);
        List<Node> reverse = Edge(to.Nodes(), back);
        // If either side has no buttons, no aims are written at all, so a one-sided link is never
        // left behind.
        if (forward.Count == 0 || reverse.Count == 0)
            return;
        foreach (Node node in forward)
            node.Button.setNaviAim((int)direction, Nearest(node, reverse, direction), false, true);
        // Nearest is given the original direction here because it only uses the axis, and opposite
        // directions share an axis.
        foreach (Node node in reverse)
            node.Button.setNaviAim((int)back, Nearest(node, forward, direction), false, true);
    }

    /// <summary>
    /// Redirects one direction of <paramref name="from"/>'s outer edge to <paramref name="to"/>, leaving the
    /// reverse navigation alone. Use when something else already owns the return path.
    /// </summary>
    public static void Set(CuiNavTarget from, CuiDirection direction, CuiNavTarget to)
    {
        List<Node> forward = Edge(from.Nodes(), direction);
        List<Node> reverse = Edge(to.Nodes(), Opposite(direction));
        // Only the target edge is checked; an empty source edge just makes the loop below do
        // nothing.
        if (reverse.Count == 0)
            return;
        foreach (Node node in forward)
            node.Button.setNaviAim((int)direction, Nearest(node, reverse, direction), false, true);
    }

    /// <summary>
    /// Stops focus leaving <paramref name="target"/> along <paramref name="direction"/>: the edge's buttons aim
    /// at themselves.
    /// </summary>
    public static void Block(CuiNavTarget target, CuiDirection direction)
    {
        // A button that aims at itself in this direction keeps focus where it is when the key is
        // pressed.
        foreach (Node node in Edge(target.Nodes(), direction))
            node.Button.setNaviAim((int)direction, node.Button, false, true);
    }

    /// <summary>
    /// The position <paramref name="transform"/> occupies in the outermost designer above it, summing every
    /// local offset between them.
    /// </summary>
    internal static Vector3 PositionInWindow(Transform transform)
    {
        // top is null when no designer encloses the transform; the loop then sums every
        // localPosition up to the scene root.
        Transform top = OutermostDesigner(transform);
        Vector3 offset = Vector3.zero;
        // The outermost designer's own localPosition is left out, so the result is relative to it.
        // Example: a button at (10,5) inside a panel at (100,0) inside the designer gives (110,5).
        for (Transform walk = transform; walk != null && walk != top; walk = walk.parent)
            offset += walk.localPosition;
        return offset;
    }

    /// <summary>
    /// Where <paramref name="button"/> sits inside the host that built it, its carrier slot offset included.
    /// </summary>
    internal static Vector3 SlotPosition(BtnContainer<aBtn> container, aBtn button)
    {
        Transform transform = button.transform;
        ObjCarrierCon carrier = container.Carr;
        // With no carrier, a negative carr_index or no parent, the transform chain alone gives the
        // position.
        if (carrier == null || button.carr_index < 0 || transform.parent == null)
            return PositionInWindow(transform);
        Vector2 slot = SlotLocal(carrier, button.carr_index, SlotCount(container, carrier));
        Vector3 scale = transform.parent.localScale;
        // The slot offset is in the parent's local units, so it is scaled by the parent's
        // localScale and added to the parent's window position; on this path the button's own
        // localPosition is not used.
        return PositionInWindow(transform.parent) + new Vector3(slot.x * scale.x, slot.y * scale.y, 0);
    }

    /// <summary>
    /// The number of slots the grid spans: the carrier's own count where it declares one, otherwise the
    /// container's fixed length or the highest index a member has been handed.
    /// </summary>
    private static int SlotCount(BtnContainer<aBtn> container, ObjCarrierCon carrier)
    {
        // A non-negative carr_len wins outright.
        if (carrier.carr_len >= 0)
            return carrier.carr_len;
        // Otherwise the count starts from carr_fix_length when that is set, else from Length, and
        // is raised to one past the highest carr_index seen. Example: Length 3 with members at
        // indices 0, 1 and 5 gives 6.
        int fixedLength = container.carr_fix_length >= 0 ? container.carr_fix_length : container.Length;
        int count = fixedLength;
        // Only indices below both the fixed length and Length are read, so Get is never called
        // past the container's Length.
        for (int i = Math.Min(fixedLength, container.Length) - 1; i >= 0; i--)
        {
            aBtn member = container.Get(i);
            if (member != null && member.carr_index >= 0)
                count = Math.Max(count, member.carr_index + 1);
        }
        return count;
    }

    /// <summary>
    /// The slot offset of one index in the carrier's own units, before its parent's scale.
    /// </summary>
    private static Vector2 SlotLocal(ObjCarrierCon carrier, int index, int count)
    {
        // A grid of zero or one slot puts its member at the carrier's base point.
        if (count <= 1)
            return new Vector2(carrier.conbase_x, carrier.conbase_y);
        // A set_clmn of 0 puts every slot in one row; otherwise members fill rows of set_clmn,
        // column by column.
        int columns = carrier.set_clmn == 0 ? count : carrier.set_clmn;
        int row = carrier.set_clmn != 0 ? index / carrier.set_clmn : 0;
        int column = carrier.set_clmn == 0 ? index : index % carrier.set_clmn;
        float x = carrier.conbase_x;
        float y = carrier.conbase_y;
        // With bounds set, slots are centred on the base. An explicit interval steps from minus
        // half the bound; without one, slots spread evenly from minus half to plus half. Example:
        // count 6, set_clmn 3, bounds_w 90, intv_x 0 and index 4 give column 1 of lastColumn 2, so
        // x gets (-.5+.5)*90 = 0; with 2 rows and row 1, y gets +0.5*bounds_h.
        if (carrier.bounds_w != 0 || carrier.bounds_h != 0)
        {
            float lastColumn = columns - 1;
            int rows = Mathf.CeilToInt(count / (float)columns);
            if (carrier.intv_x != 0)
                x += -.5f * carrier.bounds_w + carrier.intv_x * column;
            else if (lastColumn > 0)
                x += (-.5f + column / lastColumn) * carrier.bounds_w;
            if (carrier.intv_y != 0)
                y += -.5f * carrier.bounds_h + carrier.intv_y * row;
            else if (rows > 1)
                y += (-.5f + row / (float)(rows - 1)) * carrier.bounds_h;
        }
        else
        {
            // Without bounds, slots step away from the base by the plain intervals.
            x += carrier.intv_x * column;
            y += carrier.intv_y * row;
        }
        return new Vector2(x, y);
    }

    /// <summary>
    /// The transform of the outermost designer above <paramref name="transform"/>, or <c>null</c> where none is.
    /// </summary>
    private static Transform OutermostDesigner(Transform transform)
    {
        // The search starts at the parent, so a Designer on the transform itself is not counted;
        // inactive designers are included.
        Designer host = transform.parent != null
            ? transform.parent.GetComponentInParent<Designer>(true)
            : null;
        // GetComponentInParent also matches the object it is called on, so each step starts at the
        // host's parent to move strictly outward; the loop stops at the first level with no
        // designer above.
        while (host != null && host.transform.parent != null)
        {
            Designer above = host.transform.parent.GetComponentInParent<Designer>(true);
            if (above == null)
                break;
            host = above;
        }
        return host != null ? host.transform : null;
    }

    /// <summary>
    /// Any value other than Left, Right and Up maps to Up.
    /// </summary>
    private static CuiDirection Opposite(CuiDirection direction) => direction switch
    {
        CuiDirection.Left => CuiDirection.Right,
        CuiDirection.Right => CuiDirection.Left,
        CuiDirection.Up => CuiDirection.Down,
        _ => CuiDirection.Up,
    };

    /// <summary>
    /// The nodes on the outer boundary in <paramref name="direction"/>: those within
    /// <see cref="EdgeTolerance"/> of the furthest one.
    /// </summary>
    private static List<Node> Edge(List<Node> nodes, CuiDirection direction)
    {
        // Zero or one node comes back as the same list, not a copy.
        if (nodes.Count <= 1)
            return nodes;
        // Example, direction Right with x at 0, 100 and 100.02: extreme is 100.02 and the cut is
        // 99.98875, so both right-hand nodes are on the edge.
        float extreme = float.MinValue;
        List<Node> edge;
        foreach (Node node in nodes)
            extreme = Math.Max(extreme, Along(node.Position, direction));
        edge = new List<Node>();
        foreach (Node node in nodes)
            if (Along(node.Position, direction) >= extreme - EdgeTolerance)
                edge.Add(node);
        return edge;
    }

    /// <summary>Position along the travel axis, larger the further it lies in <paramref name="direction"/>.</summary>
    private static float Along(Vector3 position, CuiDirection direction) => direction switch
    {
        CuiDirection.Left => -position.x,
        CuiDirection.Right => position.x,
        CuiDirection.Up => position.y,
        _ => -position.y,
    };

    /// <summary>
    /// The candidate closest to <paramref name="node"/> across the travel axis, ties broken on distance along it.
    /// </summary>
    private static aBtn Nearest(Node node, List<Node> candidates, CuiDirection direction)
    {
        // For a horizontal move the first key compared is the vertical offset and the second is
        // the horizontal one; for a vertical move the two swap.
        bool horizontal = direction == CuiDirection.Left || direction == CuiDirection.Right;
        aBtn best = null;
        float bestAcross = float.MaxValue;
        float bestAlong = float.MaxValue;
        foreach (Node candidate in candidates)
        {
            Vector3 delta = candidate.Position - node.Position;
            float offsetAcross = Math.Abs(horizontal ? delta.y : delta.x);
            float distanceAlong = Math.Abs(horizontal ? delta.x : delta.y);
            // A candidate wins when its first key is smaller by more than EdgeTolerance, or is
            // within tolerance and closer on the second key. An empty candidate list returns null.
            if (offsetAcross < bestAcross - EdgeTolerance
                || (Math.Abs(offsetAcross - bestAcross) <= EdgeTolerance && distanceAlong < bestAlong))
            {
                best = candidate.Button;
                bestAcross = offsetAcross;
                bestAlong = distanceAlong;
            }
        }
        return best;
    }

    /// <summary>
    /// An immutable pair of a button and the position at which Edge and Nearest measure it.
    /// </summary>
    internal readonly struct Node
    {
        internal Node(aBtn button, Vector3 position)
        {
            Button = button;
            Position = position;
        }

        internal aBtn Button { get; }
        internal Vector3 Position { get; }
    }
}
