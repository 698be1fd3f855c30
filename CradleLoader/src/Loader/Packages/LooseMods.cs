/*
 * Holds the folder layout the loader works with, and the reader for a package's About/About.xml.
 * ModLayout derives every folder and state path from the BepInEx paths, converts paths to and from
 * the form stored in state files, and turns package file names into display names.
 * ModManifest.Load opens the package through ModSource, parses the XML, and validates the id,
 * version, game version and dependencies. It writes into the ModPackageRecord only after every
 * check passes, so a failed read leaves the record's earlier values as they were. Every broken
 * rule surfaces as a ModPackageException with a message meant for the user.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace CradleLoader.Loader.Packages {
	/// <summary>Folder layout: Mods/ beside the game executable, CradleLoader.Mods inside the BepInEx plugins folder, and the loader's own state folder inside BepInEx.</summary>
	static class ModLayout {

		/// <summary>
		/// Also names the state folder and is a reserved package id, so no package can take the
		/// loader's own name.
		/// </summary>
		internal const string LoaderGuid = "CradleLoader";

		internal const string CmodSuffix = ".cmod";
		internal const string DisabledSuffix = ".disabled";
		internal const string DllSuffix = ".dll";
		internal const string ResFolder = "Res";

		/// <summary>
		/// These are properties, so every access reads BepInEx.Paths and combines the path again.
		/// </summary>
		internal static string ModsDir => Path.Combine (BepInEx.Paths.GameRootPath, "Mods");

		internal static string StateDir => Path.Combine (BepInEx.Paths.BepInExRootPath, LoaderGuid);

		internal static string StateFile => Path.Combine (StateDir, "mods-state.xml");

		internal static string ContentDir => Path.Combine (StateDir, "content");

		internal static string ModPluginsDir => Path.Combine (BepInEx.Paths.PluginPath, "CradleLoader.Mods");

		/// <summary>BepInEx/plugins itself.</summary>
		internal static string PluginsDir => BepInEx.Paths.PluginPath;

		internal static string PluginTogglesFile => Path.Combine (StateDir, "plugin-toggles.xml");

		/// <summary>Temporary folder used while a .cmod is installed.</summary>
		internal static string InstallTempDir => Path.Combine (StateDir, "install-tmp");

		/// <summary>The plugin folder of a package: CradleLoader.Mods/{id}.</summary>
		internal static string PluginDirectoryOf (string id) => Path.Combine (ModPluginsDir, id);

		/// <summary>The content folder of a package: content/{module}/{id}.</summary>
		internal static string ContentDirectoryOf (string module, string id) => Path.Combine (ContentDir, module, id);

		/// <summary>The assembly name of a package DLL: cmod.{id}.</summary>
		internal static string PluginAssemblyNameOf (string id) => "cmod." + id;

		internal static bool IsUnder (string path, string directory) {
			if (string.IsNullOrEmpty (path) || string.IsNullOrEmpty (directory))
				return false;
			try {
				// A separator is appended to the full directory before the prefix test, so Mods2
				// does not count as under Mods; case is ignored, and a path GetFullPath rejects
				// gives false instead of an exception.
				var fullDirectory = Path.GetFullPath (directory).TrimEnd (Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
				return Path.GetFullPath (path).StartsWith (fullDirectory, StringComparison.OrdinalIgnoreCase);
			}
			catch (Exception) {
				return false;
			}
		}

		/// <summary>Path for state files: files inside the BepInEx folder are stored as a relative path; a path outside stays absolute.</summary>
		internal static string ToStatePath (string path) {
			// A path inside BepInEx becomes relative with / separators, for example
			// BepInEx/CradleLoader/mods-state.xml becomes CradleLoader/mods-state.xml; anything
			// outside is kept as the full absolute path.
			var full = Path.GetFullPath (path);
			if (!IsUnder (full, BepInEx.Paths.BepInExRootPath))
				return full;
			var root = Path.GetFullPath (BepInEx.Paths.BepInExRootPath).TrimEnd (Path.DirectorySeparatorChar);
			// The root length plus one also skips the separator that follows the root.
			return full.Substring (root.Length + 1).Replace (Path.DirectorySeparatorChar, '/');
		}

		/// <summary>Inverse of ToStatePath: a relative state path is under the BepInEx folder, an absolute one is used verbatim.</summary>
		internal static string FromStatePath (string path) {
			// Any rooted string is returned unchanged, so stored absolute paths survive; relative
			// ones get their / turned back into the platform separator and are joined to the
			// BepInEx root.
			return Path.IsPathRooted (path)
				? path
				: Path.Combine (BepInEx.Paths.BepInExRootPath, path.Replace ('/', Path.DirectorySeparatorChar));
		}

		/// <summary>The name shown to the user: Monogatari.cmod.disabled is shown as Monogatari.</summary>
		internal static string DisplayNameOf (string fileName)
			=> StripSuffix (StripSuffix (fileName, DisabledSuffix), CmodSuffix);

		/// <summary>
		/// Removes the suffix once, ignoring case; DisplayNameOf strips .disabled before .cmod, so
		/// Foo.cmod.disabled gives Foo while Foo.disabled.cmod gives Foo.disabled.
		/// </summary>
		internal static string StripSuffix (string text, string suffix)
			=> text.EndsWith (suffix, StringComparison.OrdinalIgnoreCase)
				? text.Substring (0, text.Length - suffix.Length)
				: text;
	}

	/// <summary>
	/// Reads a package's About/About.xml into its record.
	/// </summary>
	static class ModManifest {

		/// <summary>
		/// Allows letters, digits, dot, underscore and hyphen; \z anchors at the true end, so a
		/// trailing newline cannot pass as it could with $. A trailing dot is refused separately in
		/// IsValidId.
		/// </summary>
		static readonly Regex IdPattern = new Regex (@"^[a-zA-Z0-9._\-]+\z");

		/// <summary>Game version is one full version (for example 0.30i): no ranges, no lists.</summary>
		internal static readonly Regex GameVersionPattern = new Regex (@"^[0-9]+\.[0-9]+[a-z]\z");

		/// <summary>
		/// Reads About/About.xml of the package into its record.
		/// </summary>
		internal static void Load (ModPackageRecord package) {
			// The source and the manifest stream are both disposed when reading ends, whether it
			// succeeds or throws; a zip that cannot be opened already fails inside ModSource.Open.
			using (var source = ModSource.Open (package.SourcePath, package.IsFolder))
			using (var stream = source.OpenManifest ()) {
				if (stream == null)
					throw new ModPackageException ("About/About.xml not found.");
				Load (stream, package);
			}
		}

		/// <summary>About.xml stream → record (package, dependencies and GameVersion).</summary>
		internal static void Load (Stream manifest, ModPackageRecord package) {

			// Malformed XML is not wrapped here, so callers receive the parser's own exception;
			// ModFolder reports such errors with an About/About.xml prefix.
			var root = XDocument.Load (manifest).Root;
			// Only the local name is compared, so a Mod element in any XML namespace is accepted.
			if (root?.Name.LocalName != "Mod")
				throw new ModPackageException ("The root element must be <Mod>.");

			var id = root.Attribute ("Id")?.Value;
			if (id == null)
				throw new ModPackageException ("The Mod element has no Id attribute.");
			if (!IsValidId (id))
				throw new ModPackageException ("Id '" + id + "' is not valid. Use only letters, digits, '.', '_' and '-', and do not end it with '.' (Windows drops a trailing dot from folder names).");
			// Checked after the format test and ignoring case, so cradleloader is refused as well.
			if (IsReserved (id))
				throw new ModPackageException ("Id '" + id + "' is reserved.");

			var version = root.Attribute ("Version")?.Value;
			if (version == null)
				throw new ModPackageException ("The Mod element has no Version attribute.");
			if (!IsVersion (version))
				throw new ModPackageException ("Version '" + version + "' is not a valid semantic version.");

			// a package is made for one game version
			if (root.Element ("GameVersions") != null)
				throw new ModPackageException ("GameVersions is not supported: a package is made for one game version, write a single <GameVersion> (for example 0.30i).");
			// A missing or blank GameVersion stays null, which IsForOtherGameVersion treats as no
			// restriction; a value needs digits, a dot, digits and one lower-case letter, so 0.30i
			// passes while 0.30 or 0.30I fail.
			var gameVersion = Text (root, "GameVersion");
			if (gameVersion != null && !GameVersionPattern.IsMatch (gameVersion))
				throw new ModPackageException ("GameVersion '" + gameVersion + "' is not a single full game version such as 0.30i.");

			// Dependencies are parsed before any field is assigned, so a bad dependency leaves the
			// record unchanged.
			var dependencies = ParseDependencies (root.Element ("Dependencies"), id);

			package.Id = id;
			package.Name = Text (root, "Name") ?? id;
			package.Version = version;
			package.Author = Text (root, "Author");
			package.Description = Text (root, "Description");
			package.Url = Text (root, "Url");
			package.GameVersion = gameVersion;
			package.Dependencies.Clear ();
			package.Dependencies.AddRange (dependencies);
		}

		/// <summary>
		/// A missing Dependencies block gives an empty list; only direct child Mod elements are
		/// read, and duplicate ids are kept as separate entries.
		/// </summary>
		static List<ModDependencyRecord> ParseDependencies (XElement block, string ownId) {
			var result = new List<ModDependencyRecord> ();
			if (block == null)
				return result;
			foreach (var mod in block.Elements ("Mod")) {
				var id = mod.Attribute ("Id")?.Value;
				if (id == null)
					throw new ModPackageException ("A dependency has no Id attribute.");
				if (!IsValidId (id))
					throw new ModPackageException ("Dependency Id '" + id + "' is not valid. Use only letters, digits, '.', '_' and '-', and do not end it with '.'.");
				if (string.Equals (id, ownId, StringComparison.OrdinalIgnoreCase))
					throw new ModPackageException ("The mod cannot depend on itself ('" + id + "').");
				// MinVersion 1.2.0 is stored as the range text >=1.2.0; without MinVersion the
				// range is null, meaning any version.
				var minVersion = mod.Attribute ("MinVersion")?.Value;
				if (minVersion != null && !IsVersion (minVersion))
					throw new ModPackageException ("MinVersion '" + minVersion + "' of dependency '" + id + "' is not a valid semantic version.");
				// MinVersion is kept as the range >=MinVersion
				result.Add (new ModDependencyRecord (id, minVersion == null ? null : ">=" + minVersion));
			}
			return result;
		}

		/// <summary>
		/// Gives the trimmed text, or null when the element is absent, empty or only whitespace, so
		/// callers can fall back with ?? as Name falls back to the id.
		/// </summary>
		static string Text (XElement root, string name) {
			var value = root.Element (name)?.Value.Trim ();
			return string.IsNullOrEmpty (value) ? null : value;
		}

		static bool IsValidId (string id)
			=> IdPattern.IsMatch (id) && !id.EndsWith (".", StringComparison.Ordinal);

		static bool IsReserved (string id)
			=> string.Equals (id, ModLayout.LoaderGuid, StringComparison.OrdinalIgnoreCase)
			|| string.Equals (id, "aic", StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// The parsed value is discarded; the original string is what gets stored.
		/// </summary>
		static bool IsVersion (string text)
			=> SemanticVersioning.Version.TryParse (text, out _);
	}

	/// <summary>A package could not be read, or is not valid.</summary>
	sealed class ModPackageException : Exception {

		internal ModPackageException (string message) : base (message) { }
		/// <summary>
		/// The inner exception is kept so ModFolder can tell a broken zip from a bad manifest by
		/// its type.
		/// </summary>
		internal ModPackageException (string message, Exception innerException) : base (message, innerException) { }
	}
}
