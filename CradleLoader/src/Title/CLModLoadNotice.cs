/*
 * Builds a title notice that lists mods whose package reports a problem. IsPending and
 * BuildContent both query the package registry, so the list reflects the registry when the notice
 * is built. The body stops at MaxLines entries and adds a remainder line, and Reason words each
 * entry. Confirming sets an in-memory flag and closes the notice, so it comes back on the next
 * launch if problems remain.
 */
using System.Linq;
using CradleLoader.Loader;
using CradleLoader.Loader.Packages;
using UnityEngine;
using XX;

namespace CradleLoader.Title;

/// <summary>
/// The loading result notice on the title screen shows the mods that failed to load and the cause for each. It
/// only appears when some mods have a problem, and disappears after confirmation.
/// </summary>
internal sealed class CLModLoadNotice : TitleNotice
{
    internal static readonly CLModLoadNotice Instance = new();
    /// <summary>Maximum number of mods listed in the body; beyond that a remainder line is added.</summary>
    private const int MaxLines = 8;
    /// <summary>Clip length for each listed line.</summary>
    private const int LineClip = 90;

    private static readonly Color32 HeadingColor = new(255, 255, 255, 255);
    private static readonly Color32 LineColor = new(206, 206, 206, 255);
    private static readonly Color32 MoreColor = new(178, 178, 178, 255);
    private static readonly Color32 DetailsColor = new(150, 150, 150, 255);
    private static readonly Color32 HintColor = new(200, 200, 200, 255);

    private bool acknowledged;
    private CLModLoadNotice() {}

    protected override string HostName => "-cl_mod_load_notice";
    protected override float ContentWidth => 760f;

    protected override bool IsPending => !acknowledged && ModPackageRegistry.All.Any(CLManagementUI.HasProblem);

    protected override aBtn BuildContent()
    {
        var problems = ModPackageRegistry.All.Where(CLManagementUI.HasProblem).ToList();
        // For 11 problem mods, shown is 8 and the remainder line below reports 3. With 5 problem
        // mods, shown is 5 and no remainder line is added.
        var shown = Mathf.Min(problems.Count, MaxLines);

        Paragraph(Text("&&cl_notice_modload_heading"), 19f, HeadingColor, 40f, bold: true);
        for (var i = 0; i < shown; i++)
        {
            var package = problems[i];
            var line = string.Format(Text("&&cl_notice_modload_line"), package.Name, Reason(package));
            // The whole formatted line, name plus reason, goes through Clip with LineClip, so the
            // name and the reason share that length.
            Paragraph("· " + Clip(line, LineClip), 13f, LineColor, 26f);
        }
        if (problems.Count > shown)
            Paragraph(string.Format(Text("&&cl_notice_modload_more"), problems.Count - shown), 13f, MoreColor, 24f);
        Paragraph(Text("&&cl_notice_modload_details"), 12f, DetailsColor, 40f);

        Spacer(24f);
        var confirm = Button("cl_mod_load_notice_confirm", Text("&&cl_notice_error_confirm"), 260f, 38f,
            () => { acknowledged = true; Close(); });
        Paragraph(Text("&&cl_notice_error_hint"), 13f, HintColor, 32f, bold: true, hint: true);
        return confirm;
    }

    /// <summary>The wording for a mod's problem, expanding the peer mod name from its subject id.</summary>
    private static string Reason(ModPackage package)
    {
        // A null subject stays null. Otherwise the id becomes the registered mod's name when Find
        // locates it, and stays the raw id when that peer is not registered.
        var subject = package.ProblemSubject == null
            ? null
            : ModPackageRegistry.Find(package.ProblemSubject)?.Name ?? package.ProblemSubject;
        // Only the id-conflict and dependency kinds format the subject into their text. Any kind
        // not listed here falls back to the generic wording.
        return package.ProblemKind switch
        {
            ModProblemKind.Manifest => Text("&&cl_notice_modload_manifest"),
            ModProblemKind.IdConflict => string.Format(Text("&&cl_notice_modload_id_conflict"), subject),
            ModProblemKind.Cycle => Text("&&cl_notice_modload_cycle"),
            ModProblemKind.Install => Text("&&cl_notice_modload_install"),
            ModProblemKind.MissingDependency => string.Format(Text("&&cl_notice_modload_missing_dependency"), subject),
            ModProblemKind.DependencyVersion => string.Format(Text("&&cl_notice_modload_dependency_version"), subject),
            ModProblemKind.DependencyNotLoaded => string.Format(Text("&&cl_notice_modload_dependency_not_loaded"), subject),
            _ => Text("&&cl_notice_modload_other"),
        };
    }
}
