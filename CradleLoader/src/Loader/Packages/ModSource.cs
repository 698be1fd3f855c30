/*
 * Wraps one mod package, either a zip archive or an extracted folder, behind a single reading
 * interface. Open creates the source. For a zip, it keeps the file stream and ZipArchive open
 * until Dispose, and OpenManifest and Files read from that same archive, so every stream and
 * ModSourceFile they hand out must be used before the source is disposed. Files turns names into /
 * separated paths, skips directory entries, rejects unsafe zip names through CheckEntryName and
 * sorts the result ordinally. Hash is static and works from the path alone, so it gives a
 * fingerprint without opening a ModSource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CradleLoader.Loader.Packages {

	/// <summary>
	/// A package to be read: a zip (.zip / .cmod) or an extracted folder.
	/// The zip is opened once; every read of a file opens a fresh stream
	/// on its entry.
	/// </summary>
	sealed class ModSource : IDisposable {

		/// <summary>
		/// Compared, ignoring case, against zip entry names after backslashes become slashes, so
		/// about/about.xml or About\About.xml also match.
		/// </summary>
		const string ManifestPath = "About/About.xml";

		readonly string path;
		readonly bool isFolder;
		/// <summary>
		/// Both stay null for a folder; for a zip they live until Dispose, and the archive reads
		/// its entries through the stream.
		/// </summary>
		FileStream stream;
		ZipArchive zip;

		ModSource (string path, bool isFolder) {
			this.path = path;
			this.isFolder = isFolder;
		}

		/// <summary>Opens the package. A broken zip file is reported as ModPackageException.</summary>
		internal static ModSource Open (string path, bool isFolder) {
			var source = new ModSource (path, isFolder);
			if (!isFolder) {
				try {
					source.stream = File.OpenRead (path);
					// leaveOpen is false, so disposing the archive also closes the stream; UTF-8
					// is the encoding used for entry names.
					source.zip = new ZipArchive (source.stream, ZipArchiveMode.Read, false, Encoding.UTF8);
				}
				catch (InvalidDataException ex) {
					// The half-opened source is disposed before the error leaves, so no file
					// handle stays open; any other failure is rethrown unchanged after the same
					// cleanup.
					source.Dispose ();
					throw new ModPackageException ("The package is not a valid zip file: " + ex.Message, ex);
				}
				catch {
					source.Dispose ();
					throw;
				}
			}
			return source;
		}

		/// <summary>The About/About.xml stream, or null when the package has none.</summary>
		internal Stream OpenManifest () {
			if (isFolder) {
				var file = Path.Combine (path, "About", "About.xml");
				// A folder without the file yields null, the same as a zip without the entry; the
				// caller owns and disposes the returned stream.
				return File.Exists (file) ? File.OpenRead (file) : null;
			}
			// Takes the first match, so when a zip holds the manifest under two spellings only the
			// first entry in archive order is read.
			var entry = zip.Entries.FirstOrDefault (
				e => string.Equals (e.FullName.Replace ('\\', '/'), ManifestPath, StringComparison.OrdinalIgnoreCase));
			return entry?.Open ();
		}

		/// <summary>Enumerates every file of the package; names are relative paths with / separators.</summary>
		internal List<ModSourceFile> Files () {
			var result = new List<ModSourceFile> ();
			if (isFolder) {
				foreach (var full in Directory.EnumerateFiles (path, "*", SearchOption.AllDirectories)) {
					// Cuts the folder path plus one separator from the full path: for folder
					// C:\Mods\Foo and file C:\Mods\Foo\About\About.xml this gives About/About.xml.
					var relative = full.Substring (path.TrimEnd (Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length + 1)
						.Replace (Path.DirectorySeparatorChar, '/');
					// Each file opens lazily through its own closure; for zip entries the stream
					// comes from the shared archive, which must still be open when Open is called.
					var captured = full;
					result.Add (new ModSourceFile (relative, () => File.OpenRead (captured)));
				}
			}
			else {
				foreach (var entry in zip.Entries) {
					var name = entry.FullName.Replace ('\\', '/');
					if (name.EndsWith ("/", StringComparison.Ordinal))
						continue; // directory entry
					// Throws on the first bad name, so one unsafe entry rejects the whole package
					// instead of being skipped.
					CheckEntryName (name);
					var captured = entry;
					result.Add (new ModSourceFile (name, () => captured.Open ()));
				}
			}
			// Ordinal sorting makes the order independent of file system or archive order.
			result.Sort ((a, b) => string.CompareOrdinal (a.Path, b.Path));
			return result;
		}

		/// <summary>
		/// Fingerprint of the package content: for a zip file it is the MD5
		/// of the archive file; for a folder it is an MD5 of the file list,
		/// the file sizes and the file contents.
		/// </summary>
		internal static string Hash (string path, bool isFolder) {
			using var md5 = MD5.Create ();
			if (!isFolder) {
				// For a zip the fingerprint covers the archive bytes, so re-packing identical
				// content with other compression or timestamps changes it.
				using var file = File.OpenRead (path);
				return ToHex (md5.ComputeHash (file));
			}
			var root = path.TrimEnd (Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			// Ordinal order keeps the folder fingerprint independent of enumeration order.
			var relatives = Directory.EnumerateFiles (root, "*", SearchOption.AllDirectories)
				.Select (f => f.Substring (root.Length + 1).Replace (Path.DirectorySeparatorChar, '/'))
				.OrderBy (f => f, StringComparer.Ordinal)
				.ToList ();
			var buffer = new byte[81920];
			foreach (var relative in relatives) {
				// Each file adds its name ended by a zero byte, its length as eight bytes from
				// BitConverter, then its content, so moving a byte from one file to the next name
				// or file changes the hash.
				var name = Encoding.UTF8.GetBytes (relative + "\0");
				md5.TransformBlock (name, 0, name.Length, null, 0);
				using (var file = File.OpenRead (Path.Combine (root, relative.Replace ('/', Path.DirectorySeparatorChar)))) {
					var length = BitConverter.GetBytes (file.Length);
					md5.TransformBlock (length, 0, length.Length, null, 0);
					int read;
					while ((read = file.Read (buffer, 0, buffer.Length)) > 0)
						md5.TransformBlock (buffer, 0, read, null, 0);
				}
			}
			// TransformFinalBlock must run before md5.Hash can be read; an empty folder still
			// hashes the empty input.
			md5.TransformFinalBlock (Array.Empty<byte> (), 0, 0);
			return ToHex (md5.Hash);
		}

		/// <summary>
		/// Nulling both fields after disposal lets Dispose run twice, as Open's error path followed
		/// by a using block would.
		/// </summary>
		public void Dispose () {
			zip?.Dispose ();
			stream?.Dispose ();
			zip = null;
			stream = null;
		}

		static string ToHex (byte[] bytes) {
			var builder = new StringBuilder (bytes.Length * 2);
			// Lower-case two-digit hex per byte, so a 16-byte MD5 becomes 32 characters.
			foreach (var b in bytes)
				builder.Append (b.ToString ("x2"));
			return builder.ToString ();
		}

		internal static void CheckEntryName (string name) {
			// A name containing this character is refused with a hint to re-pack the package using
			// UTF-8 names.
			if (name.IndexOf ('�') >= 0)
				throw new ModPackageException ("The file name \"" + name + "\" is not valid UTF-8. Re-pack the package with UTF-8 file names (for example with 7-Zip).");
			// Refuses names that start at the root, contain a colon, or have a .. segment, since
			// any of these can point outside the package folder once joined to it.
			if (name.StartsWith ("/", StringComparison.Ordinal)
				|| name.Contains (':')
				|| name.Split ('/').Contains (".."))
				throw new ModPackageException ("Unsafe path in package: " + name);
		}
	}

	/// <summary>
	/// One file of a package. Streams are created on demand; each call opens
	/// the entry again from the start.
	/// </summary>
	sealed class ModSourceFile {

		/// <summary>
		/// Supplied by ModSource.Files; each call opens a new stream, which the caller must
		/// dispose.
		/// </summary>
		readonly Func<Stream> open;

		internal ModSourceFile (string path, Func<Stream> open) {
			Path = path;
			this.open = open;
		}

		/// <summary>Package-relative path with / separators, for example About/About.xml.</summary>
		internal string Path { get; }

		internal Stream Open () => open ();

		/// <summary>
		/// Reads the whole file into memory through a fresh stream; both streams are disposed
		/// before returning.
		/// </summary>
		internal byte[] ReadAll () {
			using var stream = Open ();
			using var memory = new MemoryStream ();
			stream.CopyTo (memory);
			return memory.ToArray ();
		}
	}
}
