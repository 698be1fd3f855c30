/*
 * Holds the state behind the mod manager panel. It builds one row per discovered mod package and
 * plugin file once, at construction, and adds installed rows after each ZIP install. A toggle does
 * not touch disk: it records a target state in a pending dictionary, and only while that target
 * differs from the current state, so flipping twice cancels out. ApplyPending writes queued mod
 * choices one at a time and sends all queued plugin choices as a single request, and failed
 * choices stay pending with their error. Rows read their text back through TargetEnabled, ErrorOf
 * and IsReplaced, so each change here is followed by a refresh that makes bound views re-read it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CradleLoader.Loader.Packages;
using CradleLoader.UI;

namespace CradleLoader.Loader
{
    /// <summary>Backing catalogue and checkbox model of the mod manager.</summary>
    internal sealed class ModManagerViewModel : CuiViewModel
    {
        /// <summary>
        /// Number of mod and plugin rows left visible by the last ApplyFilter; only SearchStatus
        /// reads it.
        /// </summary>
        private int matchCount;
        /// <summary>
        /// Queued target state per package; an entry exists only while that target differs from
        /// package.Enabled.
        /// </summary>
        private readonly Dictionary<ModPackage, bool> pending = new Dictionary<ModPackage, bool>();
        /// <summary>
        /// Write error per package from the last ApplyPending; flipping, a successful apply,
        /// replacement or Reset removes it.
        /// </summary>
        private readonly Dictionary<ModPackage, string> lastErrors = new Dictionary<ModPackage, string>();
        /// <summary>
        /// Each package's Enabled value when this manager was built, the baseline that RestartCount
        /// compares the target against.
        /// </summary>
        private readonly Dictionary<ModPackage, bool> launched = new Dictionary<ModPackage, bool>();
        /// <summary>
        /// Same as pending for plugin files, but measured against each file's EnabledNext instead
        /// of its launch state.
        /// </summary>
        private readonly Dictionary<PluginFile, bool> pendingPlugins = new Dictionary<PluginFile, bool>();
        /// <summary>
        /// Failure text of the last plugin request, copied onto every file of that batch.
        /// </summary>
        private readonly Dictionary<PluginFile, string> pluginErrors = new Dictionary<PluginFile, string>();
        private readonly List<ModRowViewModel> rows = new List<ModRowViewModel>();
        private readonly List<PluginRowViewModel> pluginRows = new List<PluginRowViewModel>();
        private readonly List<InstalledRowViewModel> installedRows = new List<InstalledRowViewModel>();

        /// <summary>
        /// Packages whose id matched a package that a ZIP install wrote; their rows ignore toggles
        /// from then on.
        /// </summary>
        private readonly HashSet<ModPackage> replaced = new HashSet<ModPackage>();

        private string installStatus = "";
        private string query = "";

        /// <summary>
        /// Rows come from one pass over the registries' All lists, so the row set is fixed for this
        /// manager's lifetime apart from installed rows.
        /// </summary>
        public ModManagerViewModel()
        {
            foreach (var package in ModPackageRegistry.All)
            {
                rows.Add(new ModRowViewModel(this, package));
                // Recorded before any toggle can happen, so the baseline is the state the package
                // had when the manager opened.
                launched[package] = package.Enabled;
            }

            foreach (var file in PluginFileRegistry.All)
                pluginRows.Add(new PluginRowViewModel(this, file));

            // The commands route row clicks to the private Flip handlers, which queue changes
            // without writing anything.
            Toggle = new CuiCommand<ModRowViewModel>(Flip);
            TogglePlugin = new CuiCommand<PluginRowViewModel>(FlipPlugin);
            InstallZip = new CuiCommand(CLManagementUI.StartZipInstall);
            OpenModsFolder = new CuiCommand(OpenMods);
        }

        public IReadOnlyList<ModRowViewModel> Rows { get { return rows; } }

        public IReadOnlyList<InstalledRowViewModel> InstalledRows { get { return installedRows; } }

        public IReadOnlyList<PluginRowViewModel> PluginRows { get { return pluginRows; } }

        public bool HasPackages { get { return rows.Count > 0 || pluginRows.Count > 0; } }

        public bool IsEmpty { get { return rows.Count == 0 && installedRows.Count == 0; } }

        public bool HasPlugins { get { return pluginRows.Count > 0; } }

        public bool HasNoPlugins { get { return pluginRows.Count == 0; } }

        public bool HasLogo { get { return !ReferenceEquals(CLBrandImages.Logo, null); } }

        public string InstallZipLabel { get { return CLAPI.Localization.Text("&&cl_manager_install_zip"); } }

        public string InstallZipDetail { get { return CLAPI.Localization.Text("&&cl_manager_install_zip_detail"); } }

        public string OpenModsLabel { get { return CLAPI.Localization.Text("&&cl_manager_open_mods"); } }

        public string OpenModsDetail { get { return CLAPI.Localization.Text("&&cl_manager_open_mods_detail"); } }

        public string InstallStatus { get { return installStatus; } }

        public bool HasInstallStatus { get { return installStatus.Length > 0; } }

        public string Query
        {
            get { return query; }
            set
            {
                // Null becomes empty, so query.Length is always valid in SearchStatus and
                // ApplyFilter.
                var next = value ?? "";
                // ApplyFilter runs only when Set returns true; Reset clears the search through
                // this setter.
                if (Set(ref query, next, "Query")) ApplyFilter();
            }
        }

        public string SearchStatus
        {
            get
            {
                // An empty query always shows the hint, whatever the last match count was.
                if (query.Length == 0) return CLAPI.Localization.Text("&&cl_search_hint_mods");
                if (matchCount == 0) return CLAPI.Localization.Text("&&cl_search_no_result");
                return string.Format(CLAPI.Localization.Text("&&cl_search_result"), matchCount);
            }
        }

        /// <summary>
        /// Counts choices still queued, not changes that need a restart; RestartCount covers those.
        /// </summary>
        public int PendingCount { get { return pending.Count + pendingPlugins.Count; } }

        /// <summary>
        /// Every change that needs a relaunch: a mod or plugin whose target state differs from
        /// the state it was launched with, plus every install.
        /// </summary>
        public int RestartCount
        {
            get
            {
                // Each install counts as one restart on its own.
                var count = installedRows.Count;
                foreach (var row in rows)
                {
                    // Example: a package launched enabled and then flipped off has a queued false,
                    // which differs from its launched true, so it counts 1; flipping it back
                    // removes the entry and the count drops again. Packages with no launched entry
                    // are skipped.
                    if (launched.TryGetValue(row.Package, out var asLaunched) && TargetEnabled(row.Package) != asLaunched) count++;
                }

                foreach (var row in pluginRows)
                {
                    // Plugins compare against EnabledAtLaunch, while their pending entries are
                    // measured against EnabledNext, so a change already requested for the next
                    // launch still counts here with nothing queued.
                    if (TargetEnabled(row.File) != row.File.EnabledAtLaunch) count++;
                }

                return count;
            }
        }

        public bool HasPending { get { return PendingCount > 0; } }

        public string PendingNote { get { return string.Format(CLAPI.Localization.Text("&&cl_manager_pending_note"), PendingCount); } }

        public CuiCommand<ModRowViewModel> Toggle { get; private set; }

        public CuiCommand<PluginRowViewModel> TogglePlugin { get; private set; }

        public CuiCommand InstallZip { get; private set; }

        public CuiCommand OpenModsFolder { get; private set; }

        /// <summary>How many installs the open manager tracks.</summary>
        internal int InstalledCount { get { return installedRows.Count; } }

        /// <summary>
        /// The state a row shows: the queued value when one exists, otherwise the package's current
        /// Enabled.
        /// </summary>
        internal bool TargetEnabled(ModPackage package)
        {
            bool value;
            return pending.TryGetValue(package, out value) ? value : package.Enabled;
        }

        /// <summary>
        /// Falls back to EnabledNext, so a plugin change that is already requested shows as the
        /// current target.
        /// </summary>
        internal bool TargetEnabled(PluginFile file)
        {
            bool value;
            return pendingPlugins.TryGetValue(file, out value) ? value : file.EnabledNext;
        }

        /// <summary>
        /// Null means no error is recorded; rows test for null to choose the failed wording and the
        /// red colour.
        /// </summary>
        internal string ErrorOf(ModPackage package)
        {
            string error;
            return lastErrors.TryGetValue(package, out error) ? error : null;
        }

        internal string ErrorOf(PluginFile file)
        {
            string error;
            return pluginErrors.TryGetValue(file, out error) ? error : null;
        }

        internal bool IsReplaced(ModPackage package) { return replaced.Contains(package); }

        internal void SetInstallStatus(string text)
        {
            // Null is stored as empty so HasInstallStatus can stay a plain length check.
            installStatus = text ?? "";
            OnPropertyChanged("InstallStatus");
            OnPropertyChanged("HasInstallStatus");
        }

        /// <summary>Lists what an install wrote and marks the packages it replaced.</summary>
        internal void AddInstalled(ZipInstallResult result)
        {
            foreach (var package in result.Installed)
            {
                // An earlier installed row with the same id, compared ignoring case, is dropped,
                // so a package installed twice in one session keeps one row with the latest
                // result.
                installedRows.RemoveAll(row => string.Equals(row.Package.Id, package.Id, System.StringComparison.OrdinalIgnoreCase));
                installedRows.Add(new InstalledRowViewModel(package, result));

                foreach (var row in rows)
                {
                    // Ids match ignoring case, the same rule used for the installed rows above.
                    if (!string.Equals(row.Package.Id, package.Id, System.StringComparison.OrdinalIgnoreCase)) continue;

                    // Because Flip ignores replaced rows, the queued choice and error are removed
                    // too, so ApplyPending never writes a toggle for a package the install
                    // replaced.
                    replaced.Add(row.Package);
                    pending.Remove(row.Package);   // even if it was queued to toggle on
                    lastErrors.Remove(row.Package);
                }
            }

            OnPropertyChanged("InstalledRows");
            OnPropertyChanged("IsEmpty");
            // The new installed row raises RestartCount, and replaced rows change their label, so
            // every row and count is refreshed.
            RefreshAll();
        }

        /// <summary>Clears queued choices, errors, the status line and the search text.</summary>
        internal void Reset()
        {
            // Installed rows, replaced marks and the launch baseline survive a reset; only
            // choices, errors, status text and search are cleared.
            pending.Clear();
            lastErrors.Clear();
            pendingPlugins.Clear();
            pluginErrors.Clear();
            SetInstallStatus("");
            // Set through the property so the filter re-runs for the empty text.
            Query = "";
            RefreshAll();
        }

        /// <summary>
        /// Writes every queued choice to disk. Returns true when nothing is left pending;
        /// choices that cannot be written stay pending with their error. A batch of plugin
        /// choices is one request, so it resolves all of its entries or none.
        /// </summary>
        internal bool ApplyPending()
        {
            // Loops over a copy of the keys because the body removes entries from pending.
            foreach (var package in new List<ModPackage>(pending.Keys))
            {
                bool enabled = pending[package];

                // A package whose path is neither a file nor a folder any more has its choice
                // dropped with a warning, so it cannot keep ApplyPending from returning true.
                if (!File.Exists(package.SourcePath) && !Directory.Exists(package.SourcePath))
                {
                    lastErrors.Remove(package);
                    pending.Remove(package);
                    Plugin.Logger.LogWarning($"[CradleLoader] Mod package \"{package.Name}\" is no longer in the Mods folder; skipping its enable/disable change.");
                    continue;
                }

                string error;
                if (ModPackageToggle.SetEnabled(package, enabled, out error))
                {
                    lastErrors.Remove(package);
                    pending.Remove(package);
                }
                else
                {
                    // The error replaces any earlier one for this package.
                    lastErrors[package] = error;   // stays pending; the next Apply retries
                }
            }

            if (pendingPlugins.Count > 0)
            {
                string failure;
                // The whole plugin dictionary goes in one call; on failure every file in it stays
                // pending and gets the same failure text.
                if (PluginFileRegistry.Request(pendingPlugins, out failure))
                {
                    pendingPlugins.Clear();
                    pluginErrors.Clear();
                }
                else
                {
                    foreach (var file in new List<PluginFile>(pendingPlugins.Keys))
                        pluginErrors[file] = failure;
                }
            }

            RefreshAll();
            // Example: if one mod write fails, that package stays in pending and this returns
            // false while its row turns red.
            return pending.Count == 0 && pendingPlugins.Count == 0;
        }

        private void Flip(ModRowViewModel row)
        {
            // Replaced packages can no longer be toggled, so the click does nothing.
            if (replaced.Contains(row.Package)) return;

            var package = row.Package;
            // The flip starts from the displayed target rather than from Enabled, so repeated
            // clicks alternate.
            bool target = !TargetEnabled(package);

            // Example: with Enabled true, the first click queues false; the second computes true,
            // which equals Enabled, so the entry is removed and PendingCount returns to its
            // earlier value.
            if (target == package.Enabled) pending.Remove(package);
            else pending[package] = target;

            // A fresh choice clears the error left by the previous attempt.
            lastErrors.Remove(package);
            row.Refresh();
            // Only the clicked row is refreshed, since a mod toggle changes no other row's text.
            RefreshPending();
        }

        private void FlipPlugin(PluginRowViewModel row)
        {
            var file = row.File;
            bool target = !TargetEnabled(file);

            // Pending plugin entries are relative to EnabledNext, so only a change beyond what is
            // already requested gets queued.
            if (target == file.EnabledNext) pendingPlugins.Remove(file);
            else pendingPlugins[file] = target;

            pluginErrors.Remove(file);
            row.Refresh();
            RefreshPending();
        }

        private void OpenMods()
        {
            string failure;
            // A failure shows on the status line; success leaves the status unchanged.
            if (!CradleLoader.Infra.FileDialog.OpenFolder(ModLayout.ModsDir, out failure))
                SetInstallStatus(string.Format(CLAPI.Localization.Text("&&cl_manager_status_open_failed"), failure));
        }

        private void ApplyFilter()
        {
            // The query is split into tokens once, and each row is tested against its own set of
            // searchable fields.
            var tokens = Infra.SearchQuery.Tokenize(query);
            var shown = 0;

            foreach (var row in rows)
            {
                var package = row.Package;
                // Mod rows match on the source file name, name, id, author and description.
                bool visible = Infra.SearchQuery.MatchesAny(tokens, new[] {
                    Path.GetFileName(package.SourcePath), package.Name, package.Id,
                    package.Author, package.Description });
                if (visible) shown++;
                row.IsVisible = visible;
            }

            foreach (var row in pluginRows)
            {
                var file = row.File;
                // All plugin GUIDs are joined into one field, so a query can hit any plugin inside
                // the file.
                bool visible = Infra.SearchQuery.MatchesAny(tokens, new[] { file.FileName, file.DisplayName,
                    file.RelativePath, string.Join(" ", Enumerable.Select(file.Plugins, p => p.Guid)) });
                if (visible) shown++;
                row.IsVisible = visible;
            }

            // Counts mod and plugin rows together; installed rows are never filtered.
            matchCount = shown;
            OnPropertyChanged("SearchStatus");
        }

        private void RefreshAll()
        {
            // Install, apply and reset can change many rows at once, so every row re-reads its
            // text.
            foreach (var row in rows) row.Refresh();
            foreach (var row in pluginRows) row.Refresh();
            foreach (var row in installedRows) row.Refresh();
            RefreshPending();
        }

        private void RefreshPending()
        {
            // All derived counts are announced together because each of them depends on the
            // pending dictionaries.
            OnPropertyChanged("PendingCount");
            OnPropertyChanged("RestartCount");
            OnPropertyChanged("HasPending");
            OnPropertyChanged("PendingNote");
        }
    }
}
