/*
 * Holds the data types used when a .cmod is inspected and installed, and the registry of plugin
 * DLL files with their next-launch switches. PluginFileRegistry.Load builds one PluginFile per
 * plugin record from ModsState and overlays the saved toggle file. Request rewrites that file and
 * only then updates the in-memory requests, so memory never runs ahead of disk. Each file's
 * EnabledNext, derived from EnabledAtLaunch and Requested, drives both the toggle file and
 * DependentsOf, which lists what would lose a hard dependency. IsLoaded asks the running BepInEx
 * chainloader whether a GUID is live from a given file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace CradleLoader.Loader.Packages {
	/// <summary>
	/// Inspection result of a .cmod.
	/// </summary>
	sealed class ZipAnalysis {

		/// <summary>Path of the analysed file.</summary>
		internal string ZipPath;
		/// <summary>Size and modified time of the analysed file.</summary>
		internal long ZipLength;
		internal DateTime ZipWriteTimeUtc;
		/// <summary>Folder the file was extracted into.</summary>
		internal string WorkDir;
		/// <summary>Packages the analysed file brings; usually exactly one.</summary>
		internal readonly List<ZipPackage> Packages = new List<ZipPackage> ();
		/// <summary>Notes about the file itself.</summary>
		internal readonly List<ZipNote> Notes = new List<ZipNote> ();
	}

	/// <summary>
	/// A finding of the inspection that does not belong to one package.
	/// </summary>
	sealed class ZipNote {

		/// <summary>
		/// detail is optional and stays null when omitted.
		/// </summary>
		internal ZipNote (ZipNoteKind kind, string subject, string detail = null) {
			Kind = kind;
			Subject = subject;
			Detail = detail;
		}

		internal ZipNoteKind Kind { get; }

		internal string Subject { get; }

		internal string Detail { get; }
	}

	/// <summary>One package of an inspected file, with everything the user can see before installing.</summary>
	sealed class ZipPackage {

		/// <summary>Id written in About/About.xml.</summary>
		internal string Id;
		/// <summary>Display name written in About/About.xml.</summary>
		internal string Name;
		/// <summary>Version written in About/About.xml.</summary>
		internal string Version;
		/// <summary>Author written in About/About.xml.</summary>
		internal string Author;
		/// <summary>Description written in About/About.xml.</summary>
		internal string Description;
		/// <summary>Game version the package is for, or null when any.</summary>
		internal string GameVersion;
		internal bool HasCode;

		internal ZipPackageAction Action;
		/// <summary>Version already installed with the same id, null when new.</summary>
		internal string OldVersion;
		internal string TargetFileName;

		internal bool ConflictsWithPlugin;
		internal string Location;
		internal string SourceRoot;
		internal string ExtractedFile;
		internal bool WholeFile;

		internal readonly List<ModDependencyRecord> Dependencies = new List<ModDependencyRecord> ();
		internal readonly List<string> Replaces = new List<string> ();

		/// <summary>Mod dependencies that will not be satisfied.</summary>
		internal readonly List<string> MissingDependencies = new List<string> ();
		/// <summary>Mod dependencies that are installed but older than MinVersion: id and installed version.</summary>
		internal readonly List<(string Id, string InstalledVersion)> OutdatedDependencies = new List<(string Id, string InstalledVersion)> ();
	}

	/// <summary>Result of installing a .cmod.</summary>
	sealed class ZipInstallResult {

		/// <summary>Packages that were installed.</summary>
		internal readonly List<ZipPackage> Installed = new List<ZipPackage> ();
		/// <summary>Packages that could not be installed, with the reason.</summary>
		internal readonly List<(ZipPackage Package, string Error)> Failed = new List<(ZipPackage Package, string Error)> ();
		/// <summary>Files that could not be removed, with the reason.</summary>
		internal readonly List<(string Path, string Error)> NotRemoved = new List<(string Path, string Error)> ();
	}

	/// <summary>
	/// Plugin DLLs of every package, with the on/off state selected for the
	/// next launch.
	/// </summary>
	static class PluginFileRegistry {

		/// <summary>
		/// Replaced whole by Load instead of edited in place, so All reflects the latest Load.
		/// </summary>
		static List<PluginFile> all = new List<PluginFile> ();

		internal static IReadOnlyList<PluginFile> All => all;

		/// <summary>Fills the list from the state and applies the saved selection for the next launch.</summary>
		internal static void Load (ModsState state) {
			// Entries without a RelativePath are dropped, and a null state gives an empty list.
			all = state?.Plugins.Where (p => !string.IsNullOrEmpty (p.RelativePath)).Select (p => new PluginFile (p)).ToList () ?? new List<PluginFile> ();
			Dictionary<string, bool> selection;
			try {
				selection = PluginToggleFile.Read (ModLayout.PluginTogglesFile);
			}
			catch (Exception ex) {
				// An unreadable toggle file is logged and ignored; the list stays loaded with no
				// requests, so every file keeps its launch state.
				Plugin.Logger.LogWarning ($"[CradleLoader] Could not read {ModLayout.PluginTogglesFile}: {ex.Message}");
				return;
			}
			foreach (var file in all) {
				// A saved entry becomes a request only when it differs from the launch state;
				// entries naming files not in the list are ignored.
				if (selection.TryGetValue (file.RelativePath, out var enabled) && enabled != file.EnabledAtLaunch)
					file.Requested = enabled;
			}
		}

		/// <summary>
		/// Writes the next-launch state of every file to the toggle file and,
		/// when that succeeds, records it as each file's request. Nothing is
		/// changed when the write fails.
		/// </summary>
		internal static bool Request (IReadOnlyDictionary<PluginFile, bool> changes, out string error) {
			// Builds the next-launch state of every file, not only the changed ones, because the
			// toggle file is written whole.
			var requests = new Dictionary<PluginFile, bool?> ();
			var selection = new Dictionary<string, bool> (StringComparer.OrdinalIgnoreCase);
			foreach (var file in all) {
				var next = changes.TryGetValue (file, out var value) ? value : file.EnabledNext;
				// A value equal to the launch state clears the request and is left out of the
				// file; a file on at launch and switched off gets false in both.
				requests [file] = next == file.EnabledAtLaunch ? (bool?) null : next;
				if (next != file.EnabledAtLaunch)
					selection [file.RelativePath] = next;
			}
			// Requests are applied only after the write succeeds, so a failed write leaves every
			// Requested as it was.
			try {
				PluginToggleFile.Write (ModLayout.PluginTogglesFile, selection);
			}
			catch (Exception ex) {
				error = ex.Message;
				return false;
			}

			foreach (var pair in requests)
				pair.Key.Requested = pair.Value;
			error = null;
			return true;
		}

		/// <summary>
		/// True when a plugin with this GUID is actually running in this
		/// process and the file it was loaded from is the given package file.
		/// </summary>
		internal static bool IsLoaded (string guid, string relativePath) {
			if (guid is null)
				return false;
			// Null when the chainloader has no instance, in which case nothing counts as loaded.
			var plugins = (BepInEx.Unity.Mono.Bootstrap.UnityChainloader.Instance)?.Plugins;
			// A GUID registered without a live instance, or loaded from another file, does not
			// count.
			return plugins != null && plugins.TryGetValue (guid, out var info)
				&& info.Instance != null && IsFrom (info, relativePath);
		}

		static bool IsFrom (BepInEx.PluginInfo info, string relativePath) {
			if (string.IsNullOrEmpty (info.Location))
				return false;
			try {
				// Resolves the relative path under BepInEx/plugins and compares full paths
				// ignoring case; a path GetFullPath rejects gives false.
				var expected = Path.GetFullPath (Path.Combine (BepInEx.Paths.PluginPath, relativePath.Replace ('/', Path.DirectorySeparatorChar)));
				return string.Equals (Path.GetFullPath (info.Location), expected, StringComparison.OrdinalIgnoreCase);
			}
			catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// Who depends on a plugin that is being disabled: every plugin that
		/// stays enabled for the next launch with a hard dependency on one of
		/// its GUIDs, and every enabled mod package that names one of them.
		/// </summary>
		internal static List<string> DependentsOf (PluginFile file) {
			// GUIDs match ignoring case; plugins without a GUID add nothing.
			var guids = new HashSet<string> (file.Plugins.Select (p => p.Guid).Where (g => g != null), StringComparer.OrdinalIgnoreCase);
			var names = new List<string> ();
			foreach (var other in all) {
				// Only files that stay on for the next launch count, and the file itself is
				// skipped.
				if (ReferenceEquals (other, file) || !other.EnabledNext)
					continue;
				foreach (var plugin in other.Plugins) {
					// Soft dependencies are ignored; the shown name falls back from plugin name to
					// GUID to file name.
					if (plugin.Dependencies.Any (d => !d.Soft && d.Guid != null && guids.Contains (d.Guid)))
						names.Add (plugin.Name ?? plugin.Guid ?? other.FileName);
				}
			}
			foreach (var package in ModPackageRegistry.All) {
				if (!package.Enabled)
					continue;
				// Package dependency ids are compared with plugin GUIDs, so an enabled package
				// naming one of the file's GUIDs is listed.
				if (package.Dependencies.Any (d => d.Id != null && guids.Contains (d.Id)))
					names.Add (package.Name ?? package.Id);
			}
			// Duplicates are removed ignoring case, keeping the first-seen order.
			return names.Distinct (StringComparer.OrdinalIgnoreCase).ToList ();
		}
	}

	/// <summary>
	/// One plugin DLL with its on/off state.
	/// </summary>
	sealed class PluginFile {

		internal PluginFile (PluginFileRecord record) {
			RelativePath = record.RelativePath;
			EnabledAtLaunch = record.Enabled;
			// ToList copies the plugin list, so later changes to the record's list do not reach
			// this file.
			Plugins = record.Plugins.ToList ();
			Problem = record.Problem;
		}

		/// <summary>Path relative to the plugins folder, with / separators.</summary>
		internal string RelativePath { get; }

		/// <summary>
		/// Text after the last /; with no / LastIndexOf gives -1 and the whole path is returned.
		/// </summary>
		internal string FileName => RelativePath.Substring (RelativePath.LastIndexOf ('/') + 1);

		/// <summary>State the current launch started with.</summary>
		internal bool EnabledAtLaunch { get; }

		/// <summary>What the user asked for, null when unchanged.</summary>
		internal bool? Requested { get; set; }

		/// <summary>State for the next launch.</summary>
		internal bool EnabledNext => Requested ?? EnabledAtLaunch;

		/// <summary>BepInPlugin attributes found in the file, empty when it is a library.</summary>
		internal IReadOnlyList<PluginRecord> Plugins { get; }

		/// <summary>Loading problem, null when the file is healthy.</summary>
		internal string Problem { get; }

		/// <summary>Name shown in the list: the plugins' own names, or the file name.</summary>
		internal string DisplayName {
			get {
				// Plugins with neither name nor GUID are skipped; two plugins give Foo / Bar, and
				// none gives the file name.
				var names = Plugins.Select (p => p.Name ?? p.Guid).Where (n => !string.IsNullOrEmpty (n)).ToList ();
				return names.Count > 0 ? string.Join (" / ", names) : FileName;
			}
		}
	}
}
