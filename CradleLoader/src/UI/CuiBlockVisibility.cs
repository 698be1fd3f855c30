/*
 * Hides and reveals single blocks inside a game designer without rebuilding it. Set flips a
 * block's memory active flag, hides or binds the buttons that Collect finds under the block, and
 * returns the owner designer so the caller can refresh its layout. Owners that have had a block
 * hidden go into a shared set. The Harmony postfix on the designer's bind calls Rehide, which
 * hides those blocks' buttons again after the game's bind has run. Forget must be called for
 * owners that are destroyed, because the set holds them by strong reference.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using HarmonyLib;
using XX;
using static XX.DesignerRowMem;

namespace CradleLoader.UI
{
    /// <summary>
    /// Runs after every Designer.bind, so blocks that Set marked inactive stay hidden across
    /// rebinds.
    /// </summary>
    [HarmonyPatch(typeof(XX.Designer), "bind")]
    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Harmony patch method name must match the game method.")]
    internal static class Patch_Designer_bind_CuiHidden
    {
        [HarmonyPostfix]
        private static void Postfix(XX.Designer __instance)
        {
            CuiBlockVisibility.Rehide(__instance);
        }
    }

    internal static class CuiBlockVisibility
    {
        /// <summary>
        /// Holds designers that have had a block hidden through Set; Rehide does nothing for a
        /// designer not in here. Entries leave only through Forget.
        /// </summary>
        private static readonly HashSet<XX.Designer> hidingOwners = new HashSet<XX.Designer>();

        /// <summary>
        /// Returns the owning <see cref="XX.Designer"/> whose layout needs refreshing,
        /// or null when no block changed state. Also tracks owners for re-hiding.
        /// </summary>
        internal static XX.Designer Set(IDesignerBlock block, bool visible, XX.Designer window)
        {
            // The owner is the nearest designer above the block's parent transform. window is used
            // only when the block has no such ancestor.
            XX.Designer owner = OwnerOf(block) ?? window;
            DesignerRowMem row = owner != null ? owner.Row : null;
            DsnMem mem = row != null ? MemoryOf(row, block) : null;
            // Returning null covers an unknown block, a missing row and a request that matches the
            // current state. For example, hiding an already hidden block changes nothing and needs
            // no relayout.
            if (mem == null || mem.active == visible)
            {
                return null;
            }

            // Meters own a setter block as well; toggle it together with the meter.
            DsnMem setterMem = block is aBtnMeter meter
                && meter.Setter != null
                ? row.getBlockMemory(meter.Setter)
                : null;

            List<aBtn> selectable = new List<aBtn>();
            if (visible)
            {
                mem.active = true;
                if (setterMem != null)
                {
                    setterMem.active = true;
                }

                // A block revealed inside a hidden panel or an inactive window
                // stays unbound until that container binds itself.
                if (
                    (window == null || window.isActive())
                    && AncestorsShown(owner, window)
                )
                {
                    // Only shown nested blocks are bound, so a child that was hidden earlier stays
                    // hidden when its parent is revealed.
                    Collect(mem.Blk, selectable, true);
                    foreach (aBtn btn in selectable)
                    {
                        btn.bind();
                    }
                }
            }
            else
            {
                // Hiding gathers buttons whatever their active flags, so everything under the
                // block is hidden, nested blocks included.
                Collect(mem.Blk, selectable, false);
                foreach (aBtn btn in selectable)
                {
                    btn.hide();
                }

                mem.active = false;
                if (setterMem != null)
                {
                    setterMem.active = false;
                }

                // The block's own designer re-hides it on its next bind.
                hidingOwners.Add(owner);
            }

            // The owner is returned in both directions, so the caller refreshes the layout that
            // contains the block.
            return owner;
        }

        internal static void Rehide(XX.Designer designer)
        {
            // Quick exit for the common case in which no block was ever hidden, since this runs on
            // every designer bind.
            if (hidingOwners.Count == 0 || !hidingOwners.Contains(designer))
            {
                return;
            }

            if (designer.Row == null)
            {
                return;
            }

            DesignerRowMem row = designer.Row;
            List<aBtn> selectable = new List<aBtn>();
            // Only the inactive top-level blocks of this row are walked, and each is collected in
            // full, including its hidden nested content.
            for (int i = 0; i < row.block_count; i++)
            {
                DsnMem mem = row.ABlk[i];
                if (!(mem?.Blk is null) && !mem.active)
                {
                    Collect(mem.Blk, selectable, false);
                }
            }

            foreach (aBtn btn in selectable)
            {
                btn.hide();
            }
        }

        /// <summary>
        /// Returns the buttons reachable through active blocks only, descending through nested
        /// designers.
        /// </summary>
        internal static List<aBtn> Selectable(XX.Designer panel)
        {
            List<aBtn> items = new List<aBtn>();
            Collect(panel, items, true);
            return items;
        }

        /// <summary>Drops ownership marks for owners being destroyed.</summary>
        internal static void Forget(IEnumerable<XX.Designer> owners)
        {
            foreach (XX.Designer owner in owners)
            {
                // Without this call the set keeps destroyed designers referenced.
                hidingOwners.Remove(owner);
            }
        }

        private static XX.Designer OwnerOf(IDesignerBlock block)
        {
            // Starting from the parent skips the block's own component when the block is itself a
            // designer, so a nested designer resolves to the designer that contains it.
            UnityEngine.Transform parent = block.getTransform()?.parent;
            return parent != null ? parent.GetComponentInParent<XX.Designer>(true) : null;
        }

        private static bool AncestorsShown(XX.Designer panel, XX.Designer window)
        {
            // Walks upward from panel one level per step until it reaches window or a designer
            // with no owner. Each parent must hold the child in an active memory slot. A child the
            // parent does not list (null memory) counts as shown, and the 64-level cap bounds the
            // walk.
            for (
                int depth = 0;
                panel != null && panel != window && depth < 64;
                panel = OwnerOf(panel), depth++
            )
            {
                XX.Designer parent = OwnerOf(panel);
                if (parent == null)
                {
                    break;
                }

                DsnMem parentMem = parent.Row != null
                    ? parent.Row.getBlockMemory(panel)
                    : null;
                if (parentMem != null && !parentMem.active)
                {
                    return false;
                }
            }

            return true;
        }

        private static DsnMem MemoryOf(DesignerRowMem row, IDesignerBlock block)
        {
            // Direct lookup comes first; the wrapper scan below is linear in the row's block
            // count.
            DsnMem mem = row.getBlockMemory(block);
            if (mem != null)
            {
                return mem;
            }

            // Some block containers are wrapped on registration (as
            // ObjCarrierConBlockBtnContainer or ScrollAppendBtnContainer),
            // so resolve by the embedded container.
            if (block is BtnContainer<aBtn> container)
            {
                for (int i = 0; i < row.block_count; i++)
                {
                    IDesignerBlock candidate = row.ABlk[i]?.Blk;
                    bool wraps = candidate is ObjCarrierConBlockBtnContainer<aBtn> carrier
                        && carrier.BCon == container;
                    if (!wraps && candidate is ScrollAppendBtnContainer<aBtn> extended && extended.BCon == container)
                    {
                        wraps = true;
                    }

                    if (wraps)
                    {
                        // The wrapper's memory is returned, so Set toggles the wrapper entry
                        // registered in the row.
                        return row.ABlk[i];
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Gathers buttons of a block, descending into nested designers and
        /// skipping their hidden blocks when only shown ones are requested.
        /// </summary>
        private static void Collect(IDesignerBlock block, List<aBtn> into, bool onlyShown)
        {
            // Non-designer blocks are leaves and add their own buttons to the list.
            if (block is not XX.Designer nested)
            {
                block.AddSelectableItems(into);
                return;
            }

            DesignerRowMem row = nested.Row;
            if (row == null)
            {
                return;
            }

            for (int i = 0; i < row.block_count; i++)
            {
                DsnMem mem = row.ABlk[i];
                // Empty slots are always skipped; inactive slots are skipped only when onlyShown
                // is set.
                if (mem?.Blk is null || (!mem.active && onlyShown))
                {
                    continue;
                }

                Collect(mem.Blk, into, onlyShown);
            }
        }
    }
}
