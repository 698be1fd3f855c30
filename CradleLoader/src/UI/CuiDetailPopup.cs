/*
 * Keeps one grimoire-framed text popup per UiBoxDesignerFamily, stored as a component on the
 * family's GameObject, and shows it to the right of a window, level with the highlighted button.
 * For creates the component when needed, while Find only looks it up. Show builds the popup box
 * the first time it runs; later calls only change its text and position. Refresh changes the text
 * while a button is current, and Hide or Forget clear it.
 */
using nel;
using CradleLoader;
using UnityEngine;
using XX;

namespace CradleLoader.UI;

/// <summary>Shared, non-button-driven grimoire “detail” popup for Cui screens.</summary>
internal sealed class CuiDetailPopup : MonoBehaviour
{
    private const float PopupW = 360f;
    private const float PopupH = 160f;
    private const float GapX = 4f;
    private const float MarginLR = 20f;
    private const float TextSize = 14f;
    private const float UnitPixels = 64f;
    private const int AppearDir = 2;
    private const float AppearLen = 40f;
    private const int DenseLineThreshold = 6;
    // Dense descriptions use tighter line spacing so longer texts fit the popup.
    private const float LineSpacingLoose = 1.15f;
    private const float LineSpacingDense = 0.92f;
    private static readonly Color32 TextColor = new Color32(56, 56, 56, 255);
    private const string TextName = "__CUI_DETAIL_P";

    private UiBoxDesigner popup;
    private UiBoxDesigner owner;
    private FillBlock textBlock;
    internal aBtn Current { get; private set; }

    /// <summary>
    /// Returns null for a null window or when there is no family or popup yet, so a caller can
    /// check without creating anything.
    /// </summary>
    internal static CuiDetailPopup Find(UiBoxDesigner window)
    {
        UiBoxDesignerFamily host = window == null ? null
            : window.GetComponentInParent<UiBoxDesignerFamily>();
        return host == null ? null : host.GetComponent<CuiDetailPopup>();
    }

    /// <summary>
    /// Unlike Find, this adds the component when it is missing; window must be non-null, and null
    /// comes back only when the window has no family ancestor.
    /// </summary>
    internal static CuiDetailPopup For(UiBoxDesigner window)
    {
        UiBoxDesignerFamily host = window.GetComponentInParent<UiBoxDesignerFamily>();
        if (host == null) return null;
        CuiDetailPopup popup = host.GetComponent<CuiDetailPopup>();
        if (popup == null) popup = host.gameObject.AddComponent<CuiDetailPopup>();
        return popup;
    }

    internal void Show(UiBoxDesigner window, aBtn button, string text,
        Color32? color = null)
    {
        // Empty text hides the popup instead of showing a blank box.
        if (string.IsNullOrEmpty(text)) { Hide(); return; }
        Ensure(window);
        owner = window;
        Current = button;
        SetText(text, color);

        UiBox box = owner.getBox();
        // x puts the popup past the window's right edge: half the window width plus 180 plus the 4
        // gap, shifted by deperture_x. The button's local y is scaled by 64 to pixels.
        float x = owner.swidth / 2f + 180f + GapX + box.deperture_x;
        float y = button.Skin.getLocalPosFromContainer().y * UnitPixels
            + box.deperture_y;
        // A popup that is already visible just moves to the new spot; only a hidden one slides in
        // from direction 2 over 40.
        if (popup.isActive()) { popup.position(x, y, -1000f, -1000f, false); return; }
        popup.activate();
        popup.positionD(x, y, AppearDir, AppearLen);
    }

    internal void Refresh(string text, Color32? color = null)
    {
        // Does nothing until Show has built the popup and set a current button.
        if (popup == null || Current == null) return;
        if (string.IsNullOrEmpty(text)) { Hide(); return; }
        SetText(text, color);
    }

    internal void Hide()
    {
        Current = null;
        if (popup != null) popup.deactivate();
    }

    internal void Forget(UiBoxDesigner window)
    {
        // Only the window that last showed the popup can hide it this way, so closing a different
        // window leaves it showing.
        if (owner == window) { Hide(); owner = null; }
    }

    private void Ensure(UiBoxDesigner window)
    {
        // Builds the box once per component. It starts inactive and not focusable, and
        // auto-activation is turned off for it in the family.
        if (popup != null) return;
        UiBoxDesignerFamily host = GetComponent<UiBoxDesignerFamily>();
        popup = host.Create("CUI.DetailPopup", 0f, 0f, PopupW, PopupH, -1, 30f, UiBoxDesignerFamily.MASKTYPE.CONTENT);
        popup.use_scroll = false;
        popup.getBox().frametype = UiBox.FRAMETYPE.GRAMOIRE;
        host.setAutoActivate(popup, false);
        popup.Focusable(false, true, null);
        popup.deactivate();
    }

    private void SetText(string text, Color32? color)
    {
        // Example: text with five newline characters counts as six lines, which reaches the
        // threshold and switches to 0.92 spacing.
        float spacing = CountLines(text) >= DenseLineThreshold
            ? LineSpacingDense : LineSpacingLoose;
        // After the first call the text block is reused and only its color, spacing and text
        // change, so the layout below runs once.
        if (textBlock != null)
        {
            textBlock.TxCol = color ?? TextColor;
            textBlock.lineSpacing = spacing;
            textBlock.Txt(text);
            return;
        }
        popup.Clear();
        popup.margin_in_lr = MarginLR;
        popup.margin_in_tb = 0f;
        popup.WH(PopupW, PopupH);
        popup.alignx = ALIGN.LEFT;
        textBlock = popup.addP(new DsnDataP(text, false)
        {
            name = TextName,
            size = TextSize,
            alignx = ALIGN.LEFT,
            aligny = ALIGNY.MIDDLE,
            TxCol = color ?? TextColor,
            swidth = popup.use_w,
            sheight = popup.use_h,
            text_auto_wrap = true,
            lineSpacing = spacing,
        }, false);
    }

    private static int CountLines(string text)
    {
        // Counts newline characters plus one, so an empty string counts as one line.
        int lines = 1;
        for (int i = 0; i < text.Length; i++) if (text[i] == '\n') lines++;
        return lines;
    }
}
