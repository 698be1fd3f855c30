/*
 * Lays out a search row on a UiBoxDesigner in a fixed order: a row break, a localized label, the
 * game's input field, a localized status note and another row break. It returns the three parts so
 * a caller can read the field and rewrite the note. The field width is either the caller's or what
 * is left after the label, the note and the gaps, and never below MinFieldWidth.
 */
using System;
using nel;
using XX;

namespace CradleLoader.UI;

/// <summary>
/// One filter control: a label, a game input box and a status note, on one row.
/// </summary>
/// <remarks>
/// The field is the game's own text field, so editing, caret and selection are stock behaviour.
/// </remarks>
public sealed class CuiSearchBar
{
    private const float LabelWidth = 58f;
    private const float StatusWidth = 132f;
    private const float FieldHeight = 24f;
    private const float LabelSize = 14f;
    private const float StatusSize = 12f;
    private const float MinFieldWidth = 120f;
    private const int ChangedDelay = 8;

    // ARGB32; the top byte is alpha.
    private const uint TextColor = 0xFF554C4A;
    private const uint MutedColor = 0xFF96928A;

    private CuiSearchBar(FillBlock label, LabeledInputField field, FillBlock status)
    {
        Label = label;
        Field = field;
        Status = status;
    }

    /// <summary>
    /// The label block.
    /// </summary>
    public FillBlock Label { get; }

    /// <summary>
    /// The game's own input box.
    /// </summary>
    public LabeledInputField Field { get; }

    /// <summary>
    /// The status note. Always a block, blank until given text, so a refresh rewrites text rather than adding
    /// and removing blocks.
    /// </summary>
    public FillBlock Status { get; }

    /// <summary>
    /// Declares the row on the designer's current attachment target: label, then input box filling what the
    /// status note leaves, then the note, breaking the row before and after.
    /// </summary>
    /// <param name="name">
    /// Base name for the child parts; the label and status take suffixed forms, the input keeps the base.
    /// </param>
    /// <param name="hint">
    /// The status note's initial text or localization key, or <c>null</c> for the generic search hint.
    /// </param>
    /// <param name="fieldWidth">
    /// The input box width, or <c>0</c> for everything the label and status note leave.
    /// </param>
    /// <returns>The row's three parts.</returns>
    public static CuiSearchBar Add(
        UiBoxDesigner designer,
        string name,
        string hint = null,
        float fieldWidth = 0f)
    {
        if (designer == null) throw new ArgumentNullException(nameof(designer));
        // Breaking first makes the row start on a fresh line even when the designer was in
        // mid-row; use_w is read after this break.
        designer.Br();
        designer.CurrentAttachTarget.alignx = (ALIGN)(-1);
        float rowWidth = designer.use_w;
        // Parts are only named where the caller gave a name.
        bool named = !string.IsNullOrEmpty(name);
        FillBlock label = designer.addP(new DsnDataP(CLAPI.Localization.Text("&&cl_search_label"), false)
        {
            name = named ? name + ":label" : "",
            size = LabelSize,
            alignx = ALIGN.LEFT,
            aligny = ALIGNY.MIDDLE,
            Col = MTRX.ColTrnsp,
            TxCol = C32.d2c(TextColor),
            swidth = LabelWidth,
            sheight = FieldHeight,
        }, false);
        float gap = CuiCanvas.ItemGap(designer);
        // Example: use_w 500 and a gap of 4 give 500-58-132-8-10-1 = 291; use_w 300 would give 91,
        // which is raised to 120.
        float inputWidth = fieldWidth > 0f
            ? fieldWidth
            : Math.Max(MinFieldWidth, rowWidth - LabelWidth - StatusWidth - gap * 2f - 10f - 1f);
        // A null name gives the input an empty name, just as the label and status stay unnamed.
        LabeledInputField input = designer.addInput(new DsnDataInput
        {
            name = name ?? "",
            label = "",
            def = "",
            w = inputWidth,
            h = FieldHeight,
            size = 14,
            changed_delay_maxt = ChangedDelay,
        });
        string initial = CLAPI.Localization.Text(string.IsNullOrEmpty(hint) ? "&&cl_search_hint_generic" : hint);
        // An empty localized hint becomes a single space, so the status block is still created and
        // later refreshes only change its text.
        FillBlock status = designer.addP(new DsnDataP(string.IsNullOrEmpty(initial) ? " " : initial, false)
        {
            name = named ? name + ":status" : "",
            size = StatusSize,
            alignx = (ALIGN)(-1),
            aligny = ALIGNY.MIDDLE,
            Col = MTRX.ColTrnsp,
            TxCol = C32.d2c(MutedColor),
            swidth = StatusWidth,
            sheight = FieldHeight,
        }, false);
        // Closing the row keeps whatever the caller adds next off this line.
        designer.Br();
        return new CuiSearchBar(label, input, status);
    }
}
