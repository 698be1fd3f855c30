/*
 * Runs the mod manager window opened from the main menu, and the confirm and notice dialogs it
 * raises over it. RegisterButton hands Open, an open-state check, OnCancel and RequestApply to the
 * main menu, and everything else runs from those callbacks and from StartZipInstall. The window,
 * its runtime, the one open dialog, the open flag and an analysed but unconfirmed archive live in
 * static fields that all these paths share. Whichever path ends a flow must therefore close the
 * dialog and pass any held archive to Discard. Every dialog first hides the window and narrows the
 * command bar, and BackToList undoes both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using CradleLoader.Infra;
using CradleLoader.Loader.Packages;
using CradleLoader.Title;
using CradleLoader.UI;

namespace CradleLoader.Loader
{
    internal static class CLManagementUI
    {
        /// <summary>
        /// Command-bar hint shown while a dialog is up. It is rebuilt on every read, so it always
        /// uses the current localized text.
        /// </summary>
        private static string PromptHint =>
            "<key cancel/> " + CLAPI.Localization.Text("&&cl_manager_cmd_back");
        /// <summary>
        /// Localization key passed to AddWindowButton as the button's name.
        /// </summary>
        private const string ButtonName = "&&cl_name";
        /// <summary>
        /// Created on the first Open and kept after that. Most methods use these without a null
        /// check, so they assume Open has already run.
        /// </summary>
        private static MODMANAGER cui;
        private static CUIRuntime runtime;
        /// <summary>
        /// The single dialog raised over the window, if any. Each new dialog overwrites this
        /// reference.
        /// </summary>
        private static CuiDialogHandle prompt;
        private static bool isOpen;
        /// <summary>
        /// An archive that has been analysed but not yet confirmed. Close, CancelInstall and
        /// ConfirmInstall each pass it to ModZipInstaller.Discard before dropping it.
        /// </summary>
        private static ZipAnalysis pendingInstall;
        /// <summary>
        /// Folder of the last chosen archive, so the next file dialog opens there. It stays null
        /// until a file is picked.
        /// </summary>
        private static string lastZipDirectory;

        internal static void RegisterButton()
        {
            // The menu polls the lambda to learn whether the window is open, and it routes submit
            // to RequestApply and cancel to OnCancel.
            CLAPI.MainMenu.AddWindowButton(ButtonName, new MainMenuWindow(
                Open,
                () => isOpen,
                OnCancel) {
                OnSubmit = RequestApply,
                SubmitLabel = "&&cl_manager_cmd_submit",
                CancelLabel = "&&cl_manager_cmd_cancel"
            }, 3);
        }

        private static void OnCancel()
        {
            // Cancel first dismisses an open dialog. An install prompt drops its archive, and any
            // other dialog returns to the list. Only when no dialog is open does cancel discard
            // everything and close the window.
            if (prompt?.IsOpen == true)
            {
                prompt.Close();

                if (pendingInstall != null)
                    CancelInstall();
                else
                    BackToList();

                return;
            }

            CancelAll();
        }

        private static void Open()
        {
            if (cui == null)
            {
                cui = new MODMANAGER();
                runtime = new CUIRuntime(cui);
            }

            // Reset runs on every opening, not only the first, so the view never carries state
            // over from an earlier visit.
            cui.ViewModel.Reset();
            runtime.Show();
            isOpen = true;
        }

        private static void RequestApply()
        {
            // When nothing needs a restart, pending changes are applied in place and the window
            // closes, but it stays open if ApplyPending returns false. Any restart count instead
            // goes through the restart prompt, which applies changes only when the user confirms.
            if (cui.ViewModel.RestartCount == 0)
            {
                if (cui.ViewModel.HasPending && !cui.ViewModel.ApplyPending())
                    return;

                Close();
                return;
            }

            ShowRestartPrompt();
        }

        private static void CancelAll()
        {
            // Unlike RequestApply, nothing is applied here; Reset clears the view before the
            // window closes.
            cui.ViewModel.Reset();
            Close();
        }

        private static void Close()
        {
            // Closing while an archive is still awaiting confirmation discards it, the same as
            // cancelling the install prompt would.
            if (pendingInstall != null)
            {
                ModZipInstaller.Discard(pendingInstall);
                pendingInstall = null;
            }

            prompt?.Close();
            prompt = null;
            // Query is emptied so the next opening starts without it.
            cui.ViewModel.Query = "";

            // The window is hidden only if it is shown, because a dialog may already have hidden
            // it.
            if (runtime.State == CUIState.Shown)
                runtime.Hide();

            isOpen = false;
        }

        private static void ShowRestartPrompt()
        {
            ModManagerViewModel viewModel = cui.ViewModel;
            // The restart count fills the message's first placeholder. For example, with 2 changes
            // needing a restart, {0} reads 2.
            string message = string.Format(
                CLAPI.Localization.Text("&&cl_manager_prompt_message"),
                viewModel.RestartCount);

            // The extra note is added only when the view model reports installed packages.
            if (viewModel.InstalledCount > 0)
                message += "\n" + CLAPI.Localization.Text("&&cl_manager_prompt_installed_note");

            // While the dialog is up, the window is hidden and the command bar shows only the back
            // hint; BackToList restores both.
            runtime.Hide();
            CLAPI.MainMenu.SuppressCommandBar(PromptHint);
            // Cancelling returns to the list with the changes still pending, and confirming
            // applies them.
            prompt = CuiDialog.Confirm(
                message,
                ConfirmRestartPrompt,
                BackToList,
                "&&cl_manager_prompt_confirm",
                "&&cl_manager_prompt_cancel");
        }

        private static void ConfirmRestartPrompt()
        {
            // If applying fails, the list comes back and the game keeps running. On success the
            // window closes and the game quits, so the restart takes place.
            if (!cui.ViewModel.ApplyPending())
            {
                BackToList();
                return;
            }

            Close();
            CLAPI.MainMenu.QuitGame();
        }

        private static void BackToList()
        {
            CLAPI.MainMenu.RestoreCommandBar();
            runtime.Show();
        }

        internal static void StartZipInstall()
        {
            ModManagerViewModel viewModel = cui.ViewModel;

            // When the native file dialog is unavailable, only the status line reports it and no
            // dialog is shown.
            if (!FileDialog.IsSupported)
            {
                viewModel.SetInstallStatus(CLAPI.Localization.Text("&&cl_manager_status_not_windows"));
                return;
            }

            string zipPath = FileDialog.OpenFile(
                CLAPI.Localization.Text("&&cl_manager_dialog_title"),
                CLAPI.Localization.Text("&&cl_manager_dialog_filter"),
                "*.zip;*.cmod",
                lastZipDirectory,
                out string dialogError);

            if (zipPath == null)
            {
                // null dialogError corresponds to the user cancelling; null zipPath
                // with a non-null dialogError means the native dialog itself failed.
                if (dialogError != null)
                    viewModel.SetInstallStatus(
                        string.Format(
                            CLAPI.Localization.Text("&&cl_manager_status_dialog_failed"),
                            dialogError));

                return;
            }

            // Remembered only after a file was actually chosen, so cancelling keeps the previous
            // folder.
            lastZipDirectory = Path.GetDirectoryName(zipPath);

            // Maps each loaded plugin GUID to its version, ignoring case. Plugins without a GUID
            // are skipped, and only the first plugin seen for a repeated GUID is kept, so Add
            // never throws on a duplicate key.
            Dictionary<string, string> pluginVersions = new(StringComparer.OrdinalIgnoreCase);

            foreach (PluginInfo loaded in CLAPI.Modules.Plugins)
            {
                if (loaded.Metadata.GUID == null || pluginVersions.ContainsKey(loaded.Metadata.GUID))
                    continue;

                pluginVersions.Add(loaded.Metadata.GUID, loaded.Metadata.Version.ToString());
            }

            // Collects GUIDs from plugin files marked EnabledNext, so the analysis sees the
            // planned set and not only what is loaded now. Null GUIDs are dropped.
            HashSet<string> enabledFileGuids = new(
                PluginFileRegistry.All
                    .Where(f => f.EnabledNext)
                    .SelectMany(f => f.Plugins)
                    .Select(p => p.Guid)
                    .Where(g => g != null),
                StringComparer.OrdinalIgnoreCase);

            // Uses the game version the loader was built for, or the running version when that is
            // null. The loaded GUIDs, the EnabledNext GUIDs and the versions are the inputs that
            // the package checks draw on.
            ZipAnalysis analysis = ModZipInstaller.Analyze(
                zipPath,
                GameVersionGuard.BuiltFor ?? GameVersionGuard.Running,
                ModLayout.ModsDir,
                ModLayout.InstallTempDir,
                pluginVersions.Keys,
                enabledFileGuids,
                pluginVersions);

            // An archive with no packages is discarded at once, and only its notes are shown.
            // Otherwise the archive stays held until the prompt is answered.
            if (analysis.Packages.Count == 0)
            {
                ModZipInstaller.Discard(analysis);
                ShowNotice(BuildNothingMessage(analysis));
                return;
            }

            ShowInstallPrompt(analysis);
        }

        private static void ShowInstallPrompt(ZipAnalysis analysis)
        {
            // Held here so that cancelling, closing or confirming can each discard it.
            pendingInstall = analysis;
            runtime.Hide();
            CLAPI.MainMenu.SuppressCommandBar(PromptHint);
            prompt = CuiDialog.Confirm(
                BuildInstallMessage(analysis),
                ConfirmInstall,
                CancelInstall,
                "&&cl_manager_install_confirm",
                "&&cl_manager_install_cancel");
        }

        private static void ConfirmInstall()
        {
            ZipAnalysis analysis = pendingInstall;
            // The field is cleared before installing, so a later Close or CancelInstall cannot
            // discard the same archive a second time.
            pendingInstall = null;

            // A null means nothing is awaiting confirmation, so the code just returns to the list.
            if (analysis == null)
            {
                BackToList();
                return;
            }

            ZipInstallResult result = ModZipInstaller.Install(analysis, ModLayout.ModsDir);
            // Discard runs after Install whatever the outcome, releasing what Analyze prepared.
            ModZipInstaller.Discard(analysis);
            cui.ViewModel.AddInstalled(result);

            string zipName = Path.GetFileName(analysis.ZipPath);

            foreach (ZipPackage package in result.Installed)
            {
                Plugin.Logger.LogInfo(
                    $"[CradleLoader] Installed mod package '{package.Id}' {package.Version} from {zipName} as {package.TargetFileName}.");
            }

            foreach ((ZipPackage package, string message) in result.Failed)
            {
                Plugin.Logger.LogWarning(
                    $"[CradleLoader] Could not install mod package '{package.Name}' from {zipName}: {message}");
            }

            foreach ((string filePath, string message) in result.NotRemoved)
            {
                Plugin.Logger.LogWarning(
                    $"[CradleLoader] Could not remove old file '{filePath}' replaced by a package installed from {zipName}: {message}");
            }

            // A fully clean install only sets the status and returns to the list. Any failed
            // package or old file left behind also raises a notice that lists them.
            if (result.Failed.Count == 0 && result.NotRemoved.Count == 0)
            {
                cui.ViewModel.SetInstallStatus(
                    string.Format(
                        CLAPI.Localization.Text("&&cl_manager_status_installed"),
                        result.Installed.Count));

                BackToList();
                return;
            }

            // The status shows the installed count when anything went in, and otherwise the failed
            // count. For example, 1 installed and 2 failed reports 1 installed.
            cui.ViewModel.SetInstallStatus(result.Installed.Count > 0
                ? string.Format(
                    CLAPI.Localization.Text("&&cl_manager_status_installed"),
                    result.Installed.Count)
                : string.Format(
                    CLAPI.Localization.Text("&&cl_manager_status_install_failed"),
                    result.Failed.Count));

            ShowNotice(BuildResultMessage(result));
        }

        private static void CancelInstall()
        {
            // Reached from the prompt's cancel button and from OnCancel. It drops any held archive
            // before going back.
            if (pendingInstall != null)
            {
                ModZipInstaller.Discard(pendingInstall);
                pendingInstall = null;
            }

            BackToList();
        }

        private static void ShowNotice(string message)
        {
            runtime.Hide();
            CLAPI.MainMenu.SuppressCommandBar(PromptHint);
            // A notice has only one answer, and that answer returns to the list.
            prompt = CuiDialog.Notice(message, BackToList);
        }

        /// <summary>
        /// The name row text: the name, with a version when a package has one.
        /// </summary>
        internal static string Headline(ModPackage package)
        {
            return package.Version != null
                ? $"{package.Name}  v{package.Version}"
                : package.Name;
        }

        /// <summary>
        /// Whether a package's row should be painted with the warning colour. A package
        /// that is merely awaiting a restart is made of good code and is not a problem.
        /// </summary>
        internal static bool HasProblem(ModPackage package)
        {
            return package.State is
                ModPackageState.Invalid or
                ModPackageState.Failed or
                ModPackageState.NotLoaded;
        }

        /// <summary>
        /// Describes why a zip entry was skipped, host-side, where <see cref="CLAPI.Localization"/>
        /// is available. The analyser does not care how its notes are worded; only whoever shows
        /// them to the user needs the game's text.
        /// </summary>
        internal static string Describe(ZipNote note, string zipFileName)
        {
            // An empty subject falls back to the archive name and a null detail becomes empty, so
            // both placeholders always receive a string.
            string subject = string.IsNullOrEmpty(note.Subject) ? zipFileName : note.Subject;
            string detail = note.Detail ?? "";

            // Only these two kinds have their detail clipped to 100; every other kind passes its
            // detail through whole.
            if (note.Kind is ZipNoteKind.DuplicateId or ZipNoteKind.InvalidPackage)
                detail = ModRowViewModel.Clip(detail, 100);

            // A kind without a key here throws, so each new ZipNoteKind needs its own entry.
            string key = note.Kind switch {
                ZipNoteKind.NotAZip => "&&cl_manager_note_not_zip",
                ZipNoteKind.NoPackage => "&&cl_manager_note_no_package",
                ZipNoteKind.LoaderFiles => "&&cl_manager_note_loader_files",
                ZipNoteKind.LooseAssembly => "&&cl_manager_note_plugin_files",
                ZipNoteKind.OtherGameVersion => "&&cl_manager_note_other_game_version",
                ZipNoteKind.InvalidPackage => "&&cl_manager_note_invalid_package",
                ZipNoteKind.DuplicateId => "&&cl_manager_note_duplicate_id",
                ZipNoteKind.UnsafePath => "&&cl_manager_note_unsafe_path",
                ZipNoteKind.TooLarge => "&&cl_manager_note_too_large",
                _ => throw new ArgumentOutOfRangeException(nameof(note), note.Kind, null),
            };

            // The subject fills {0} and the detail fills {1} in the localized text.
            return string.Format(CLAPI.Localization.Text(key), subject, detail);
        }

        private static string BuildInstallMessage(ZipAnalysis analysis)
        {
            // Each package adds a headline line and one line per warning, and notes about skipped
            // entries follow. All of these share the cap of 7 lines.
            List<string> packageLines = new();

            foreach (ZipPackage package in analysis.Packages)
            {
                packageLines.Add(
                    "· " + package.Name + " v" + package.Version + " " + InstallActionText(package));

                if (package.HasCode)
                    packageLines.Add(CLAPI.Localization.Text("&&cl_manager_install_warn_code"));

                if (package.MissingDependencies.Count > 0)
                {
                    packageLines.Add(
                        string.Format(
                            CLAPI.Localization.Text("&&cl_manager_install_warn_missing"),
                            string.Join(", ", package.MissingDependencies)));
                }

                foreach ((string guid, string installed) in package.OutdatedDependencies)
                {
                    packageLines.Add(
                        string.Format(
                            CLAPI.Localization.Text("&&cl_manager_install_warn_outdated"),
                            guid,
                            installed));
                }

                if (package.ConflictsWithPlugin)
                    packageLines.Add(CLAPI.Localization.Text("&&cl_manager_install_warn_conflict"));

                if (package.Replaces.Count > 0)
                {
                    packageLines.Add(
                        string.Format(
                            CLAPI.Localization.Text("&&cl_manager_install_warn_replaces"),
                            string.Join(", ", package.Replaces.Select(p => Path.GetFileName(p)))));
                }
            }

            string zipName = Path.GetFileName(analysis.ZipPath);

            foreach (ZipNote note in analysis.Notes)
                packageLines.Add(
                    CLAPI.Localization.Text("&&cl_manager_install_skipped") +
                    Describe(note, zipName));

            List<string> lines = new() {
                string.Format(
                    CLAPI.Localization.Text("&&cl_manager_install_prompt_title"),
                    analysis.Packages.Count)
            };

            // Over 7 lines, Limit keeps 6 and adds a line counting the rest. For example, 10 lines
            // show 6 and report 4 more.
            lines.AddRange(Limit(packageLines, 7));

            // Once lines are cut, totals across all packages are appended, so warnings that fell
            // past the cut are still counted.
            if (packageLines.Count > 7)
            {
                int codeCount = analysis.Packages.Count(package => package.HasCode);
                // This total counts replaced files, not packages, unlike the other totals.
                int replacedCount = analysis.Packages.Sum(package => package.Replaces.Count);
                // Missing and outdated dependencies count together, once per package.
                int dependencyCount = analysis.Packages.Count(package =>
                    package.MissingDependencies.Count > 0 ||
                    package.OutdatedDependencies.Count > 0);
                int conflictCount = analysis.Packages.Count(package => package.ConflictsWithPlugin);

                if (codeCount > 0)
                    lines.Add(
                        string.Format(
                            CLAPI.Localization.Text("&&cl_manager_install_summary_code"),
                            codeCount));

                if (replacedCount > 0)
                    lines.Add(
                        string.Format(
                            CLAPI.Localization.Text("&&cl_manager_install_summary_replaces"),
                            replacedCount));

                if (dependencyCount > 0)
                    lines.Add(
                        string.Format(
                            CLAPI.Localization.Text("&&cl_manager_install_summary_missing"),
                            dependencyCount));

                if (conflictCount > 0)
                    lines.Add(
                        string.Format(
                            CLAPI.Localization.Text("&&cl_manager_install_summary_conflict"),
                            conflictCount));
            }

            lines.Add(CLAPI.Localization.Text("&&cl_manager_install_prompt_footer"));
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Shown when a chosen archive left nothing to install.
        /// </summary>
        private static string BuildNothingMessage(ZipAnalysis analysis)
        {
            string zipName = Path.GetFileName(analysis.ZipPath);
            List<string> lines = new() {
                string.Format(CLAPI.Localization.Text("&&cl_manager_install_nothing"), zipName)
            };
            // Notes are capped at 7 lines in the same way as in the install prompt.
            lines.AddRange(Limit(
                analysis.Notes.Select(note => Describe(note, zipName)).ToList(),
                7));

            return string.Join("\n", lines);
        }

        private static string BuildResultMessage(ZipInstallResult result)
        {
            List<string> lines = new();

            foreach ((ZipPackage package, string message) in result.Failed)
            {
                lines.Add(
                    string.Format(
                        CLAPI.Localization.Text("&&cl_manager_install_failed_line"),
                        package.Name,
                        ModRowViewModel.Clip(message, 100)));
            }

            foreach ((string filePath, string message) in result.NotRemoved)
            {
                lines.Add(
                    string.Format(
                        CLAPI.Localization.Text("&&cl_manager_install_not_removed_line"),
                        Path.GetFileName(filePath),
                        ModRowViewModel.Clip(message, 100)));
            }

            // The fixed header comes first, followed by at most 7 failure lines.
            List<string> output = new() { CLAPI.Localization.Text("&&cl_manager_install_result_errors") };
            output.AddRange(Limit(lines, 7));
            return string.Join("\n", output);
        }

        private static string InstallActionText(ZipPackage package)
        {
            // Update and Downgrade show the old version. An action not listed here throws.
            return package.Action switch {
                ZipPackageAction.New => CLAPI.Localization.Text("&&cl_manager_install_action_new"),
                ZipPackageAction.Update => string.Format(
                    CLAPI.Localization.Text("&&cl_manager_install_action_update"),
                    package.OldVersion),
                ZipPackageAction.Reinstall => CLAPI.Localization.Text("&&cl_manager_install_action_reinstall"),
                ZipPackageAction.Downgrade => string.Format(
                    CLAPI.Localization.Text("&&cl_manager_install_action_downgrade"),
                    package.OldVersion),
                _ => throw new ArgumentOutOfRangeException(nameof(package), package.Action, null),
            };
        }

        /// <summary>
        /// Returns the same list when it fits. Otherwise it keeps max-1 lines plus a count of the
        /// rest, so the output is exactly max lines long. For example, 9 lines with max 7 keep 6
        /// and report 3 more.
        /// </summary>
        private static List<string> Limit(List<string> lines, int max)
        {
            if (lines.Count <= max)
                return lines;

            List<string> output = lines.Take(max - 1).ToList();
            output.Add(
                string.Format(
                    CLAPI.Localization.Text("&&cl_manager_install_more"),
                    lines.Count - (max - 1)));

            return output;
        }
    }
}
