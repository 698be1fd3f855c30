/*
 * Adds pause-menu categories beyond the vanilla ten and gives each its own page. Add takes a CATEG
 * value from the shared enum generator, ties it to a registration and places that registration in
 * slot order; lookups from a value back to its registration go through the generator.
 * GameMenuCategoryController builds a page from its registration each time it appears, passes the
 * mod callbacks through CLAPI.Errors, and releases the UI bound to its designer on quit. A static
 * editing reference links the page being edited to dialog state, so cancelling is switched off
 * while a dialog is open.
 */
namespace CradleLoader.EscMenu;

using System;
using System.Collections.Generic;
using System.Linq;
using CradleLoader.Enums;
using nel.gm;
using Object = UnityEngine.Object;

/// <summary>
/// Thin compatibility facade over <see cref="CLAPI.Enums.For{T}">the enum generator</see> —
/// the single place that knows how custom CATEGs are registered and looked up. Every patch
/// and the controller go through here.
/// </summary>
/// <remarks>
/// <para>
/// <c>AGmcCache</c> is grown to cover every value in the enum, so a custom value can be
/// indexed like a vanilla one.
/// </para>
/// <para>
/// A custom value is answered by its own <see cref="GameMenuCategoryController"/>.
/// </para>
/// <para>
/// Buttons of custom rows in <see cref="CategoryBox"/> are looked up by name rather than by
/// index.
/// </para>
/// </remarks>
internal static class GameMenuCategories
{
    /// <summary>The vanilla category count; custom categories are appended after these.</summary>
    internal const int VanillaCategoryCount = 10;

    /// <summary>
    /// Above this many rows, the category list scrolls instead of compressing its rows
    /// further.
    /// </summary>
    internal const int ScrollThreshold = 14;

    /// <summary>The live <c>CATEGORY_BTN</c> box, whose custom rows
    /// <see cref="ButtonAt"/> looks up by name.</summary>
    internal static XX.Designer CategoryBox;

    /// <summary>
    /// The process-wide generator for <see cref="CATEG"/>; custom names are prefixed
    /// <c>CL_GM_</c>.
    /// </summary>
    internal static EnumExtender<CATEG> CategoryValues => CLAPI.Enums.For<CATEG>();

    /// <summary>One category this mod adds: its label and its body.</summary>
    internal sealed class CategoryRegistration
    {
        /// <summary>
        /// Also names the category in the error reports its controller makes.
        /// </summary>
        public string DisplayName;
        /// <summary>
        /// Never null after Add, which throws for a null builder.
        /// </summary>
        public Action<nel.UiBoxDesigner> BuildContent;
        /// <summary>
        /// Never null after Add: a null argument becomes a callback that always allows entry.
        /// </summary>
        public Func<bool> CanEnter;
        /// <summary>
        /// Set by Add once the generator has created the value; it is the value under which OwnerOf
        /// finds this registration.
        /// </summary>
        public CATEG Value;
    }

    /// <summary>Registered categories in slot order — the single source of truth.</summary>
    private static readonly List<CategoryRegistration> categories = new List<CategoryRegistration>();

    /// <summary>
    /// A read-only view of the live list, so later Add calls show through it.
    /// </summary>
    internal static IReadOnlyList<CategoryRegistration> Categories => categories;

    /// <summary>Resolves a registered category value from its numeric <see cref="CATEG"/>, or returns
    /// <c>false</c> for vanilla categories and unrecognized custom values.</summary>
    internal static bool TryGetCategory(int value, out CategoryRegistration reg)
    {
        // The result is false exactly when OwnerOf gives null for this value.
        reg = CategoryValues.OwnerOf<CategoryRegistration>((CATEG)value);
        return reg != null;
    }

    /// <summary>
    /// The row count of the category list: the vanilla categories plus the registered ones.
    /// </summary>
    internal static int TotalCategoryCount => VanillaCategoryCount + categories.Count;

    /// <summary>Fit divisor for the category rows: at most <see cref="ScrollThreshold"/>
    /// rows of space, above which the list scrolls instead of compressing further.</summary>
    internal static float CategoryRowDivisor() => Math.Min(TotalCategoryCount, ScrollThreshold);

    /// <summary>Whether the category list scrolls: for more than
    /// <see cref="ScrollThreshold"/> rows.</summary>
    internal static bool ShouldScrollCategories => TotalCategoryCount > ScrollThreshold;


    /// <summary>
    /// Adds a category and returns its value.
    /// </summary>
    /// <param name="displayName">Shown on its page's title plate.</param>
    /// <param name="buildContent">Builds the body into the rebuilt designer.</param>
    /// <param name="canEnter">Whether entering is allowed; null allows.</param>
    /// <param name="insertIndex">Slot index to insert at; <c>-1</c> appends.</param>
    /// <returns>The new value, of type <see cref="CATEG"/>.</returns>
    internal static int Add(string displayName, Action<nel.UiBoxDesigner> buildContent,
                            Func<bool> canEnter, int insertIndex)
    {
        // The builder is checked before the insert position, and both checks come before the
        // generator call, so neither failure allocates a CATEG value.
        var reg = new CategoryRegistration
        {
            DisplayName = displayName,
            BuildContent = buildContent ?? throw new ArgumentNullException(nameof(buildContent)),
            CanEnter = canEnter ?? (() => true),
        };
        // Registered with the CATEG generator (CategoryValues → CLAPI.Enums), which owns the value.
        if (insertIndex != -1 && (insertIndex < 0 || insertIndex > categories.Count))
            throw new ArgumentException("Illegal category insert position", nameof(insertIndex));
        // The suffix is the generator's extension count, not the length of categories: with three
        // extensions already present, the next name is CL_GM_3.
        string name = "CL_GM_" + CategoryValues.Extensions.Count;
        // The generator records reg as the owner of the new value, which TryGetCategory later
        // reads back.
        reg.Value = CategoryValues.Add(name, reg).Value;
        // Slot order and enum value are independent: inserting at 0 puts a category first in the
        // list whatever value it was given, and an index equal to the count behaves like
        // appending.
        if (insertIndex == -1) categories.Add(reg);
        else categories.Insert(insertIndex, reg);
        return (int)reg.Value;
    }

    /// <summary>
    /// The button of a category row. Rows past the vanilla ones in <see cref="CategoryBox"/>
    /// are looked up by name (<c>categ_</c> + value); everything else by index.
    /// </summary>
    internal static XX.aBtn ButtonAt(XX.Designer box, int index)
    {
        // Only indices from the vanilla count upward, and only on the recorded CATEGORY_BTN box,
        // go by name: index 12 on that box asks for categ_12, while index 12 on any other designer
        // still uses getBtn(12).
        if (index >= VanillaCategoryCount && box != null && ReferenceEquals(box, CategoryBox))
            return box.getBtn("categ_" + index);
        // Every other case keeps the original index lookup unchanged.
        return box.getBtn(index);
    }

}

/// <summary>
/// A <see cref="nel.gm.UiGMC"/> for one custom category: it builds its page from its
/// registration. Adding a category is a call to <see cref="EscMenu.GameMenuCategories.Add"/>.
/// </summary>
internal sealed class GameMenuCategoryController : nel.gm.UiGMC
{
    /// <summary>
    /// The same registration object held in GameMenuCategories' list, read again on every appear.
    /// </summary>
    private readonly GameMenuCategories.CategoryRegistration reg;
    /// <summary>
    /// The controller whose page is being edited, or null; only one at a time, read by
    /// SyncCancelable.
    /// </summary>
    private static GameMenuCategoryController editing;

    /// <summary>
    /// One controller per custom value; the appear patch creates it on first use and caches it in
    /// AGmcCache.
    /// </summary>
    public GameMenuCategoryController(nel.gm.UiGameMenu gm, nel.gm.CATEG categ,
                                      GameMenuCategories.CategoryRegistration reg)
        : base(gm, categ, true, 0, 0, 0, 0) => this.reg = reg;

    public override bool initAppearMain()
    {
        // The base sets the layout; the page is then built onto a cleared designer.
        base.initAppearMain();
        ((XX.Designer)BxR).Clear();
        ((XX.Designer)BxR).init();
        // A throwing builder is reported and the page stays as far as it was built, so the menu
        // still opens.
        try { reg.BuildContent(BxR); }
        catch (Exception e) { CLAPI.Errors.Report(e, $"building the content of custom category \"{reg.DisplayName}\""); }
        // Returns true whatever the base returned or the builder did.
        return true;
    }

    public override void quitAppear()
    {
        base.quitAppear();
        // The same controller is reused on the next appear, so the canvas bound to its
        // designer is released here.
        CradleLoader.UI.CuiBinder.Release(BxR);
        CradleLoader.UI.CuiCanvas.Forget(BxR);
    }

    /// <summary>
    /// CanEnter is never null here, since Add substitutes an always-true callback.
    /// </summary>
    public override bool canInitEdit() =>
        CLAPI.Errors.Guard(reg.CanEnter, false, $"checking whether custom category \"{reg.DisplayName}\" can be entered");

    public override void initEdit()
    {
        // Cancelling is allowed only while no dialog is open; kept in sync while the page
        // is edited.
        editing = this;
        // Sets cancelable at once from the current dialog state, instead of leaving it as it was
        // until the next sync.
        SyncCancelable();
    }

    public override void quitEdit()
    {
        // Leaving edit always restores cancelling, even if an open dialog had turned it off.
        cancelable = true;
        // Clears the static only if it still points here, so it cannot undo a later initEdit on
        // another controller.
        if (editing == this) editing = null;
    }

    internal static void SyncCancelable()
    {
        // With no page in edit this does nothing; otherwise cancelling is on exactly when no
        // dialog is open.
        if (editing != null) editing.cancelable = !CradleLoader.UI.CuiDialog.AnyOpen;
    }
}
