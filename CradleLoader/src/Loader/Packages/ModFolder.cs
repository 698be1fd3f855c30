/*
 * Scans the mods folder and turns each .cmod file, .cmod.disabled file or non-hidden subfolder
 * into a ModPackageRecord. Each candidate is read on its own, and a failure is caught and stored
 * on its record, so one broken package never stops the scan; the list comes back ordered by file
 * name, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CradleLoader.Loader.Packages {
	/// <summary>
	/// Reads Mods/ next to the game executable: every .cmod file and every
	/// folder is one package candidate.
	/// </summary>
	static class ModFolder {

		// Sorted by file name.
		internal static List<ModPackageRecord> ReadAll (string modsDir) {
			var packages = new List<ModPackageRecord> ();
			// A missing folder yields an empty list instead of an error.
			if (!Directory.Exists (modsDir))
				return packages;
			foreach (var entry in Directory.GetFileSystemEntries (modsDir)) {
				var isFolder = Directory.Exists (entry);
				if (IsPackage (Path.GetFileName (entry), isFolder))
					packages.Add (ReadPackage (entry, isFolder));
			}
			// Case is ignored, so foo.cmod and Bar.cmod come out as Bar, then foo.
			return packages.OrderBy (p => Path.GetFileName (p.SourcePath), StringComparer.OrdinalIgnoreCase).ToList ();
		}

		internal static bool IsPackage (string fileName, bool isFolder) {
			if (!isFolder) {
				return fileName.EndsWith (ModLayout.CmodSuffix, StringComparison.OrdinalIgnoreCase)
					|| fileName.EndsWith (ModLayout.CmodSuffix + ModLayout.DisabledSuffix, StringComparison.OrdinalIgnoreCase);
			}
			// Any folder whose name does not start with a dot is a candidate; one without
			// About/About.xml then fails as a bad manifest.
			return !fileName.StartsWith (".", StringComparison.Ordinal);
		}

		/// <summary>True when the package was made for another game version. Both versions must be known: an unreadable version is never called another game's.</summary>
		internal static bool IsForOtherGameVersion (ModPackageRecord package, string gameVersion)
			=> package.Id != null && package.GameVersion != null && gameVersion != null
				&& !string.Equals (package.GameVersion, gameVersion, StringComparison.OrdinalIgnoreCase);

		static ModPackageRecord ReadPackage (string path, bool isFolder) {
			var fileName = Path.GetFileName (path);
			// A .disabled suffix marks the package off; the record is built before reading, so a
			// failed read still carries path, name and state.
			var record = new ModPackageRecord {
				SourcePath = path,
				IsFolder = isFolder,
				Enabled = !fileName.EndsWith (ModLayout.DisabledSuffix, StringComparison.OrdinalIgnoreCase),
				Name = ModLayout.DisplayNameOf (fileName),
			};
			try {
				ModManifest.Load (record);
				// A disabled package is Disabled whether or not it reads, so Invalid only ever
				// marks enabled packages.
				record.State = record.Enabled ? ModRecordState.Installed : ModRecordState.Disabled;
			}
			catch (Exception ex) {
				// ModSource.Open wraps a bad zip's InvalidDataException as inner, which makes it
				// BrokenFile; everything else is Manifest, and messages not from
				// ModPackageException get the About/About.xml prefix.
				var kind = ex.InnerException is InvalidDataException ? ModProblemKind.BrokenFile : ModProblemKind.Manifest;
				record.Fail (record.Enabled ? ModRecordState.Invalid : ModRecordState.Disabled,
					kind, (ex is ModPackageException ? ex.Message : "About/About.xml: " + ex.Message));
			}
			return record;
		}
	}
}
