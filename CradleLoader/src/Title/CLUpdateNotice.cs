/*
 * Shows a dismissible notice when the update check reports a newer release, with the latest and
 * current versions and clipped release notes. IsPending reads UpdateCheck.Available on each call
 * together with an in-memory flag. Either button sets that flag before closing, so the notice
 * returns on the next launch while an update is still available.
 */
using CradleLoader.Infra;
using UnityEngine;
using XX;

namespace CradleLoader.Title;

/// <summary>
/// The update prompt on the title screen: when <see cref="UpdateCheck"/> reports an available update, it shows the
/// latest/current versions and the release notes. "Open" opens the release page and closes; "Later" closes for
/// this session only.
/// </summary>
internal sealed class CLUpdateNotice : TitleNotice
{
    internal static readonly CLUpdateNotice Instance = new();

    /// <summary>Clip length for the release notes.</summary>
    private const int NotesClip = 300;

    /// <summary>Dismissed state for this session only (not persisted).</summary>
    private bool acknowledged;
    private CLUpdateNotice() {}

    protected override string HostName => "-cl_update_notice";
    protected override float ContentWidth => 760f;

    /// <summary>Shown while an update is available and the notice has not been dismissed in this session.</summary>
    protected override bool IsPending => UpdateCheck.Available && !this.acknowledged;

    protected override aBtn BuildContent()
    {
        Paragraph(Text("&&cl_notice_update_heading"), 19f, HeadingColor, 40f, bold: true);
        Paragraph(string.Format(Text("&&cl_notice_update_body"), UpdateCheck.Latest, UpdateCheck.Current), 14f, BodyColor, 32f);
        // When the notes are null or empty, the paragraph is left out entirely; otherwise they are
        // cut to NotesClip characters.
        var notes = UpdateCheck.Notes();
        if (!string.IsNullOrEmpty(notes)) Paragraph(Clip(notes, NotesClip), 13f, NotesColor);

        Spacer(24f);
        var open = Button("cl_update_notice_open", Text("&&cl_notice_update_open"), 260f, 38f,
            () => { UnityEngine.Application.OpenURL(UpdateCheck.PageUrl); this.acknowledged = true; Close(); });
        Button("cl_update_notice_later", Text("&&cl_notice_update_later"), 260f, 38f,
            () => { this.acknowledged = true; Close(); });
        Paragraph(Text("&&cl_notice_error_hint"), 13f, HintColor, 32f, bold: true, hint: true);
        // The open button is returned, not the later button built after it.
        return open;
    }
    private static readonly UnityEngine.Color32 HeadingColor = new(255, 255, 255, 255);
    private static readonly UnityEngine.Color32 BodyColor = new(238, 238, 238, 255);
    private static readonly UnityEngine.Color32 NotesColor = new(206, 206, 206, 255);
    private static readonly UnityEngine.Color32 HintColor = new(200, 200, 200, 255);
}
