/*
 * Builds the display text for the manager's three kinds of row. Mod and plugin rows keep no state
 * except visibility: each read of Label or Detail asks the owning ModManagerViewModel for the
 * target state, error and replacement at that moment, so a single Refresh is enough to update
 * them. Installed rows describe one package from one ZIP install result and are only rebuilt when
 * that package is installed again. All three clip long fields to fixed widths with
 * ModRowViewModel.Clip.
 */
using System;
using System.IO;
using System.Linq;
using CradleLoader.Loader.Packages;
using CradleLoader.UI;

namespace CradleLoader.Loader
{
    /// <summary>One checkbox row for a discovered mod package.</summary>
    internal sealed class ModRowViewModel : CuiViewModel
    {
        /// <summary>
        /// Widths in characters passed to Clip: the headline, short fields such as author, URL and
        /// failure text, and longer description or problem text.
        /// </summary>
        private const int HeadlineMax = 40;
        private const int FieldMax = 46;
        private const int DescriptionMax = 120;

        /// <summary>Red used for rows whose change could not be written.</summary>
        internal const string ErrorColorHex = "A82A20FF";

        private readonly ModManagerViewModel owner;
        /// <summary>
        /// Starts true so every row shows until the first filter pass.
        /// </summary>
        private bool isVisible = true;

        internal ModRowViewModel(ModManagerViewModel owner, ModPackage package)
        {
            this.owner = owner;
            Package = package;
        }

        /// <summary>What this row stands for.</summary>
        internal ModPackage Package { get; private set; }

        public string Label
        {
            get
            {
                var target = owner.TargetEnabled(Package);
                // The box shows the target state, not the state currently on disk.
                var box = target ? "[✓] " : "[ ] ";

                // A replaced row shows only the replaced note; the pending marker, failure and
                // problem suffixes are left out because the row no longer takes changes.
                if (owner.IsReplaced(Package)) return box + CLManagementUI.Headline(Package) + CLAPI.Localization.Text("&&cl_manager_row_replaced");

                // "*" marks a choice that has not been applied yet.
                var suffix = target != Package.Enabled ? "  *" : "";
                // The failed and problem suffixes are independent and can both appear.
                var failed = owner.ErrorOf(Package) != null ? CLAPI.Localization.Text("&&cl_manager_row_failed") : "";
                var problem = CLManagementUI.HasProblem(Package) ? CLAPI.Localization.Text("&&cl_manager_row_problem") : "";
                return box + CLManagementUI.Headline(Package) + suffix + failed + problem;
            }
        }

        public string Detail { get { return Compose(); } }

        /// <summary>Red once an enable/disable could not be written, so the row cannot look fine.</summary>
        public string DetailColor { get { return owner.ErrorOf(Package) != null ? ErrorColorHex : null; } }

        public bool IsVisible
        {
            get { return isVisible; }
            set { Set(ref isVisible, value, "IsVisible"); }
        }

        internal void Refresh()
        {
            // A null property name is the usual change-notification signal for all properties, so
            // Label, Detail and DetailColor are all re-read.
            OnPropertyChanged(null);
        }

        private string Compose()
        {
            // Detail lines come in a fixed order: headline, replaced note, metadata, state,
            // problem, file name and last failure.
            var package = Package;
            var target = owner.TargetEnabled(package);
            var replaced = owner.IsReplaced(package);
            var failure = owner.ErrorOf(package);

            var detail = new System.Text.StringBuilder();
            detail.Append(ModRowViewModel.Clip(CLManagementUI.Headline(package), HeadlineMax));

            if (replaced)
            {
                detail.Append('\n').Append(CLAPI.Localization.Text("&&cl_manager_detail_replaced"));
            }

            if (package.Author != null) detail.Append('\n').Append(CLAPI.Localization.Text("&&cl_manager_detail_author")).Append(ModRowViewModel.Clip(package.Author, FieldMax));
            if (package.Description != null) detail.Append('\n').Append(CLAPI.Localization.Text("&&cl_manager_detail_description")).Append(ModRowViewModel.Clip(package.Description, DescriptionMax));
            if (package.Url != null) detail.Append('\n').Append(CLAPI.Localization.Text("&&cl_manager_detail_url")).Append(ModRowViewModel.Clip(package.Url, FieldMax));

            // Replaced packages get no state line; otherwise the pending wording follows the
            // current state, so a package that is enabled now reads as pending disable.
            if (!replaced)
            {
                if (target != package.Enabled) detail.Append('\n').Append(CLAPI.Localization.Text(package.Enabled ? "&&cl_manager_detail_pending_disable" : "&&cl_manager_detail_pending_enable"));
                else if (!package.Enabled) detail.Append('\n').Append(CLAPI.Localization.Text("&&cl_manager_detail_disabled"));
            }

            if (package.Problem != null) detail.Append('\n').Append(CLAPI.Localization.Text("&&cl_manager_detail_problem")).Append(ModRowViewModel.Clip(package.Problem, DescriptionMax));

            // The source file or folder name is always added, even when the metadata lines are
            // absent.
            detail.Append('\n').Append(Path.GetFileName(package.SourcePath));
            if (failure != null) detail.Append('\n').Append(CLAPI.Localization.Text("&&cl_manager_detail_failed")).Append(ModRowViewModel.Clip(failure, FieldMax));

            return detail.ToString();
        }

        internal static string Clip(string text, int max)
        {
            // Text that is null or within max comes back unchanged, so callers can pass optional
            // fields directly.
            if (text == null || text.Length <= max) return text;
            // Keeps max - 1 characters plus an ellipsis, giving exactly max: a 50-character author
            // with max 46 becomes 45 characters and "…". max must be at least 1, or the Substring
            // length would be negative.
            return text.Substring(0, max - 1) + "…";
        }
    }

    /// <summary>One checkbox row for a BepInEx/plugins file.</summary>
    internal sealed class PluginRowViewModel : CuiViewModel
    {
        private const int HeadlineMax = 40;
        private const int FieldMax = 46;
        private const int DescriptionMax = 120;

        private readonly ModManagerViewModel owner;
        private bool isVisible = true;

        internal PluginRowViewModel(ModManagerViewModel owner, PluginFile file)
        {
            this.owner = owner;
            File = file;
        }

        /// <summary>
        /// The plugin file this row stands for; labels and the manager's dictionaries are keyed by
        /// it.
        /// </summary>
        internal PluginFile File { get; private set; }

        public string Label
        {
            get
            {
                var target = owner.TargetEnabled(File);
                var box = target ? "[✓] " : "[ ] ";
                // The asterisk compares the target with EnabledAtLaunch, so a change that is
                // already requested keeps the mark until the next launch even with nothing queued.
                var suffix = target != File.EnabledAtLaunch ? "  *" : "";
                var failed = owner.ErrorOf(File) != null ? CLAPI.Localization.Text("&&cl_manager_row_failed") : "";
                var problem = HasProblem ? CLAPI.Localization.Text("&&cl_manager_row_problem") : "";
                return box + Headline + suffix + failed + problem;
            }
        }

        public string Detail { get { return Compose(); } }

        public string DetailColor
        {
            // Red when a change failed or when disabling would leave dependents behind.
            get { return owner.ErrorOf(File) != null || DependentsWarn ? ModRowViewModel.ErrorColorHex : null; }
        }

        public bool IsVisible
        {
            get { return isVisible; }
            set { Set(ref isVisible, value, "IsVisible"); }
        }

        internal void Refresh()
        {
            OnPropertyChanged(null);
        }

        /// <summary>The file's display name; a single-plugin file adds that plugin's version.</summary>
        private string Headline
        {
            get
            {
                var name = File.DisplayName;
                // The version is added only for exactly one plugin with a non-empty version; a
                // file holding two plugins shows just its display name.
                if (File.Plugins.Count == 1 && !string.IsNullOrEmpty(File.Plugins[0].Version))
                    name += "  v" + File.Plugins[0].Version;
                return name;
            }
        }

        private bool Loaded
        {
            // True when any plugin in the file is reported loaded from this file's relative path.
            get { return Enumerable.Any(File.Plugins, p => PluginFileRegistry.IsLoaded(p.Guid, File.RelativePath)); }
        }

        private bool HasProblem
        {
            get
            {
                // A recorded problem, or a file enabled for launch whose plugins did not load.
                return File.Problem != null
                    || (File.EnabledAtLaunch && File.Plugins.Count > 0 && !Loaded);
            }
        }

        /// <summary>True when the file is set to be disabled while other plugins depend on it.</summary>
        private bool DependentsWarn
        {
            // Red only while the target is disabled; an enabled file with dependents still lists
            // them, but in the plain wording.
            get { return !owner.TargetEnabled(File) && PluginFileRegistry.DependentsOf(File).Count > 0; }
        }

        private string Compose()
        {
            var target = owner.TargetEnabled(File);
            var failure = owner.ErrorOf(File);

            var detail = new System.Text.StringBuilder();
            detail.Append(ModRowViewModel.Clip(Headline, HeadlineMax));

            // Empty GUIDs are dropped before joining, and the GUID line is left out when none
            // remain.
            var guids = string.Join(", ", Enumerable.Select(File.Plugins, p => p.Guid).Where(g => !string.IsNullOrEmpty(g)));
            if (guids.Length > 0) detail.Append('\n').Append(CLAPI.Localization.Text("&&cl_manager_plugin_detail_guid")).Append(guids);

            // The location uses backslashes under the plugins folder; the ".disabled" suffix
            // follows EnabledAtLaunch, not the target.
            var location = @"BepInEx\plugins\" + File.RelativePath.Replace('/', '\\') + (File.EnabledAtLaunch ? "" : ".disabled");
            detail.Append('\n').Append(CLAPI.Localization.Text("&&cl_manager_plugin_detail_file")).Append(location);

            // One state line: a pending change if the target differs from launch, else disabled,
            // else whether the file's plugins actually loaded.
            if (target != File.EnabledAtLaunch) detail.Append('\n').Append(CLAPI.Localization.Text(File.EnabledAtLaunch ? "&&cl_manager_detail_pending_disable" : "&&cl_manager_detail_pending_enable"));
            else if (!File.EnabledAtLaunch) detail.Append('\n').Append(CLAPI.Localization.Text("&&cl_manager_detail_disabled"));
            else detail.Append('\n').Append(CLAPI.Localization.Text(Loaded ? "&&cl_manager_plugin_detail_loaded" : "&&cl_manager_plugin_detail_not_loaded"));

            var dependents = PluginFileRegistry.DependentsOf(File);
            if (dependents.Count > 0)
            {
                // Disabling a file that others depend on gets the warning wording.
                var key = target ? "&&cl_manager_plugin_detail_dependents" : "&&cl_manager_plugin_detail_dependents_warn";
                // Dependents are joined with commas into the localized format.
                detail.Append('\n').Append(string.Format(CLAPI.Localization.Text(key), string.Join(", ", dependents)));
            }

            // A recorded problem is clipped to the description width and a write failure to the
            // short field width, as on mod rows.
            if (File.Problem != null) detail.Append('\n').Append(CLAPI.Localization.Text("&&cl_manager_detail_problem")).Append(ModRowViewModel.Clip(File.Problem, DescriptionMax));
            if (failure != null) detail.Append('\n').Append(CLAPI.Localization.Text("&&cl_manager_detail_failed")).Append(ModRowViewModel.Clip(failure, FieldMax));

            return detail.ToString();
        }
    }

    /// <summary>One row per package a ZIP install wrote, replacements included.</summary>
    internal sealed class InstalledRowViewModel : CuiViewModel
    {
        private const int HeadlineMax = 40;
        private const int FieldMax = 46;
        private const int DescriptionMax = 120;

        /// <summary>
        /// Kept so Compose can leave out replaced paths that the install failed to remove.
        /// </summary>
        private readonly ZipInstallResult result;

        internal InstalledRowViewModel(ZipPackage package, ZipInstallResult result)
        {
            Package = package;
            this.result = result;
        }

        internal ZipPackage Package { get; private set; }

        public string Label
        {
            get
            {
                string action;
                // Every install action has its own wording; an unknown action throws instead of
                // producing a label without one.
                switch (Package.Action)
                {
                    case ZipPackageAction.New:
                        action = CLAPI.Localization.Text("&&cl_manager_installed_new");
                        break;
                    case ZipPackageAction.Update:
                        // Update and downgrade put the previous version into their wording.
                        action = string.Format(CLAPI.Localization.Text("&&cl_manager_installed_update"), Package.OldVersion);
                        break;
                    case ZipPackageAction.Reinstall:
                        action = CLAPI.Localization.Text("&&cl_manager_installed_reinstall");
                        break;
                    case ZipPackageAction.Downgrade:
                        action = string.Format(CLAPI.Localization.Text("&&cl_manager_installed_downgrade"), Package.OldVersion);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("Package", Package.Action, null);
                }

                // The box is always checked, because installed rows record what was written and
                // cannot be toggled.
                return "[✓] " + Package.Name + "  v" + Package.Version + action;
            }
        }

        public string Detail { get { return Compose(); } }

        internal void Refresh()
        {
            OnPropertyChanged(null);
        }

        private string Compose()
        {
            var detail = new System.Text.StringBuilder();
            detail.Append(ModRowViewModel.Clip(Package.Name + "  v" + Package.Version, HeadlineMax));

            // Empty metadata is skipped here as well as null, unlike on mod rows, which test only
            // for null.
            if (!string.IsNullOrEmpty(Package.Author)) detail.Append('\n').Append(CLAPI.Localization.Text("&&cl_manager_detail_author")).Append(ModRowViewModel.Clip(Package.Author, FieldMax));
            if (!string.IsNullOrEmpty(Package.Description)) detail.Append('\n').Append(CLAPI.Localization.Text("&&cl_manager_detail_description")).Append(ModRowViewModel.Clip(Package.Description, DescriptionMax));

            // The written file is shown relative to the Mods folder.
            detail.Append('\n').Append(@"Mods\").Append(Package.TargetFileName);

            // File names of what the install replaced and actually removed.
            var replaced = Enumerable.ToList(Enumerable
                .Where(Package.Replaces, path => !Enumerable.Any(result.NotRemoved, n => string.Equals(n.Item1, path, StringComparison.OrdinalIgnoreCase)))
                .Select(path => System.IO.Path.GetFileName(path)));

            // A replaced path is listed only when no NotRemoved entry's first item matches it
            // ignoring case; for example, if one of two replaced paths was not removed, only the
            // other's file name appears.
            if (replaced.Count > 0) detail.Append('\n').Append(CLAPI.Localization.Text("&&cl_manager_detail_removed")).Append(string.Join(", ", replaced));
            if (Package.MissingDependencies.Count > 0)
                detail.Append('\n').Append(string.Format(CLAPI.Localization.Text("&&cl_manager_install_warn_missing"), string.Join(", ", Package.MissingDependencies)).Trim());
            if (Package.ConflictsWithPlugin)
                detail.Append('\n').Append(CLAPI.Localization.Text("&&cl_manager_install_warn_conflict").Trim());

            return detail.ToString();
        }
    }
}
