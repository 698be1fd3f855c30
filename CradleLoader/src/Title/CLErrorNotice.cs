/*
 * The title notice for recorded errors. It is pending while the setting is on and ErrorLog holds
 * more entries than were last acknowledged. BuildContent writes a heading, a count, up to MaxLines
 * clipped one-line descriptions from Describe, a count of the rest, a log hint and a confirm
 * button. The confirm stores the entry count the notice was built with as acknowledged, then
 * closes.
 */
using CradleLoader.Errors;
using CradleLoader.Settings;
using nel;
using XX;

namespace CradleLoader.Title;

/// <summary>
/// The title notice telling the player errors were recorded: white-on-black text listing the first entries.
/// Closing it acknowledges everything recorded so far.
/// </summary>
internal sealed class CLErrorNotice : TitleNotice
{
    /// <summary>
    /// There is one shared instance, so acknowledged lasts for the whole run.
    /// </summary>
    internal static readonly CLErrorNotice Instance = new CLErrorNotice();

    private const int MaxLines = 5;
    private const int LineClip = 90;

    private static readonly UnityEngine.Color32 HeadingColor = new UnityEngine.Color32(255, 255, 255, 255);
    private static readonly UnityEngine.Color32 SummaryColor = new UnityEngine.Color32(238, 238, 238, 255);
    private static readonly UnityEngine.Color32 LineColor = new UnityEngine.Color32(206, 206, 206, 255);
    private static readonly UnityEngine.Color32 MoreColor = new UnityEngine.Color32(178, 178, 178, 255);
    private static readonly UnityEngine.Color32 PathColor = new UnityEngine.Color32(150, 150, 150, 255);
    private static readonly UnityEngine.Color32 HintColor = new UnityEngine.Color32(200, 200, 200, 255);

    private CLErrorNotice()
    {
    }

    protected override string HostName => "-cl_error_notice";
    protected override float ContentWidth => 760f;

    // The log can grow after the notice was acknowledged, so the test is "new entries past the acknowledged
    // count", not acknowledged-once.
    protected override bool IsPending =>
        CLSettings.ShowErrorNotice && ErrorLog.Entries.Length > acknowledged;

    private int acknowledged;

    protected override aBtn BuildContent()
    {
        // entries is captured once, and the confirm lambda acknowledges only this length, so
        // errors logged while the notice is open stay pending. Example: 7 entries show 5 lines,
        // then a line counting the 2 more.
        ErrorLog.Entry[] entries = ErrorLog.Entries;
        int shown = System.Math.Min(entries.Length, MaxLines);

        Paragraph(Text("&&cl_notice_error_heading"), 19f, HeadingColor, 40f, bold: true);
        Paragraph(string.Format(Text("&&cl_notice_error_summary"), entries.Length), 14f, SummaryColor, 32f);

        for (int i = 0; i < shown; i++)
            Paragraph("· " + Clip(Describe(entries[i]), LineClip), 13f, LineColor, 26f);

        if (entries.Length > shown)
            Paragraph(string.Format(Text("&&cl_notice_error_more"), entries.Length - shown), 13f, MoreColor, 24f);

        Paragraph(Text("&&cl_notice_see_log"), 12f, PathColor, 40f);

        Spacer(24f);
        aBtn confirm = Button("cl_error_notice_confirm", Text("&&cl_notice_error_confirm"), 260f, 38f, () =>
        {
            acknowledged = entries.Length;
            Close();
        });
        Paragraph(Text("&&cl_notice_error_hint"), 13f, HintColor, 32f, true, true);
        // The confirm button is handed back to the base class.
        return confirm;
    }

    internal static string Describe(ErrorLog.Entry entry)
    {
        string text = entry.Owner != null ? $"[{entry.Owner}] " : "";
        text += entry.Type;
        string message = entry.Message;
        if (!string.IsNullOrEmpty(message))
        {
            // Content entries carry their mod guid as a "[guid]" message prefix for grouping; the owner
            // line above already names it.
            if (entry.Type == "Content" && message.StartsWith("[", System.StringComparison.Ordinal))
            {
                // end > 0 needs a "] " after the opening bracket; without one the message is kept
                // whole.
                int end = message.IndexOf("] ", System.StringComparison.Ordinal);
                if (end > 0)
                    message = message.Substring(end + 2);
            }
            // Line breaks are flattened so each entry stays on one line of the notice.
            text += ": " + message.Replace("\r", "").Replace('\n', ' ');
        }
        if (entry.Context != null)
            text += " (" + entry.Context + ")";
        // Example: Owner m, Type Content, Message "[m] failed\r\nagain", Context load and Count 3
        // give "[m] Content: failed again (load) ×3".
        return entry.Count > 1 ? $"{text} ×{entry.Count}" : text;
    }
}
