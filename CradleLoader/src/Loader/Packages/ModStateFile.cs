/*
 * Saves and loads a snapshot of mod packages and plugin files as one XML document. The root is
 * ModsState, and its children are Package and PluginFile elements. Read checks the root name and
 * Format, then hands each child to ReadPackage or ReadPluginFile. Write builds the same tree
 * through WritePackage and WritePluginFile and saves it by way of a temporary file. Optional
 * strings pass through AddAttribute and AddElement, which write them only when non-null, so an
 * absent attribute or element reads back as null. The record classes at the end are mutable
 * containers that both directions fill and walk.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace CradleLoader.Loader.Packages
{
    /// <summary>
    /// The persisted desired state of the current profile's mods folder, stored as XML.
    ///
    /// Readers must ignore unknown attributes and elements: the state may have been written by a newer loader.
    /// </summary>
    internal static class ModStateFile
    {
        /// <summary>
        /// Read compares this to the root's Format attribute as an exact string, so a file with any
        /// other value is treated like a missing file.
        /// </summary>
        internal const string Format = "1";

        /// <summary>
        /// Returns null when the file is absent or in a format this loader does not understand.
        /// </summary>
        internal static ModsState Read(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            XElement root;
            // XDocument.Load throws on malformed XML, so a damaged file surfaces as an exception
            // rather than as the null returned for an absent or foreign file.
            using (FileStream stream = File.OpenRead(path))
            {
                root = XDocument.Load(stream).Root;
            }
            // The null-conditional covers a document with no root; a wrong root name, a missing
            // Format and a different Format all return null.
            if (root?.Name.LocalName != "ModsState" || (string)root.Attribute("Format") != Format)
            {
                return null;
            }
            // Explicit XAttribute casts give null for an absent attribute, so a missing ProcessId
            // becomes 0 and a missing GameVersionMismatch false; text that is present but not a
            // number or boolean throws FormatException.
            ModsState state = new ModsState
            {
                Loader = (string)root.Attribute("Loader"),
                GameVersion = (string)root.Attribute("GameVersion"),
                ProcessId = (int?)root.Attribute("ProcessId") ?? 0,
                GameVersionMismatch = (bool?)root.Attribute("GameVersionMismatch") ?? false,
            };
            // Children are read in document order and Write emits them in list order, so list
            // order survives a round trip.
            foreach (XElement package in root.Elements("Package"))
            {
                state.Packages.Add(ReadPackage(package));
            }
            foreach (XElement file in root.Elements("PluginFile"))
            {
                state.Plugins.Add(ReadPluginFile(file));
            }
            return state;
        }

        /// <summary>
        /// Writes through a temporary file, so a reader sees either the old state or the new state.
        /// </summary>
        internal static void Write(string path, ModsState state)
        {
            // Time is written but Read never restores it; it uses local time with the invariant
            // culture so the digits and separators do not depend on the player's locale.
            XElement root = new XElement("ModsState",
                new XAttribute("Format", Format),
                new XAttribute("Loader", state.Loader ?? ""),
                new XAttribute("GameVersion", state.GameVersion ?? ""),
                new XAttribute("ProcessId", state.ProcessId),
                new XAttribute("Time", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
            // Recorded only when it happened.
            if (state.GameVersionMismatch)
            {
                // Read treats an absent attribute as false, so leaving it out when false loses
                // nothing.
                root.Add(new XAttribute("GameVersionMismatch", true));
            }
            foreach (ModPackageRecord package in state.Packages)
            {
                root.Add(WritePackage(package));
            }
            foreach (PluginFileRecord file in state.Plugins)
            {
                root.Add(WritePluginFile(file));
            }

            // The parent folder is created first so the temporary file can be opened on a first
            // save.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            // UTF-8 without a byte order mark, indented.
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true, Encoding = new System.Text.UTF8Encoding(false) };
            using (XmlWriter writer = XmlWriter.Create(temp, settings))
            {
                new XDocument(root).Save(writer);
            }
            // File.Replace needs an existing destination and File.Move throws when the destination
            // exists, hence the two branches; the null argument keeps no backup copy.
            if (File.Exists(path))
            {
                File.Replace(temp, path, null);
            }
            else
            {
                File.Move(temp, path);
            }
        }

        /// <summary>
        /// Unlike plugin files, a package with no Enabled attribute reads as disabled; a missing or
        /// unrecognised State becomes Invalid through ParseEnum.
        /// </summary>
        private static ModPackageRecord ReadPackage(XElement element)
        {
            ModPackageRecord package = new ModPackageRecord
            {
                SourcePath = (string)element.Attribute("Source"),
                IsFolder = (bool?)element.Attribute("Folder") ?? false,
                Enabled = (bool?)element.Attribute("Enabled") ?? false,
                State = ParseEnum(element.Attribute("State"), ModRecordState.Invalid),
                Id = (string)element.Attribute("Id"),
                Version = (string)element.Attribute("Version"),
                GameVersion = (string)element.Attribute("GameVersion"),
                Name = (string)element.Element("Name"),
                Author = (string)element.Element("Author"),
                Description = (string)element.Element("Description"),
                Url = (string)element.Element("Url"),
            };
            // A dependency with no Range attribute keeps a null VersionRange.
            foreach (XElement dependency in element.Elements("Dependency"))
            {
                package.Dependencies.Add(new ModDependencyRecord((string)dependency.Attribute("Id"), (string)dependency.Attribute("Range")));
            }
            // Without a Problem element the three problem fields keep their defaults; with one, an
            // unrecognised Kind becomes Other and the element's text becomes Problem.
            XElement problem = element.Element("Problem");
            if (problem != null)
            {
                package.ProblemKind = ParseEnum(problem.Attribute("Kind"), ModProblemKind.Other);
                package.ProblemSubject = (string)problem.Attribute("Subject");
                package.Problem = problem.Value;
            }
            // Install is non-null only when the element exists; a package written after Fail has
            // no Install element and reads back with Install null.
            XElement install = element.Element("Install");
            if (install != null)
            {
                package.Install = new ModInstallRecord
                {
                    Hash = (string)install.Attribute("Hash"),
                };
                package.Install.Assemblies.AddRange(install.Elements("Assembly").Select(e => e.Value));
                package.Install.SkippedAssemblies.AddRange(install.Elements("SkippedAssembly").Select(e => e.Value));
                package.Install.Directories.AddRange(install.Elements("Directory").Select(e => e.Value));
                package.Install.Files.AddRange(install.Elements("File").Select(e => e.Value));
            }
            return package;
        }

        /// <summary>
        /// Source, Folder, Enabled and State are always written, State as its enum name, which
        /// ParseEnum reads back; a null SourcePath is written as an empty string and reads back as
        /// empty, not null.
        /// </summary>
        private static XElement WritePackage(ModPackageRecord package)
        {
            XElement element = new XElement("Package",
                new XAttribute("Source", package.SourcePath ?? ""),
                new XAttribute("Folder", package.IsFolder),
                new XAttribute("Enabled", package.Enabled),
                new XAttribute("State", package.State));
            AddAttribute(element, "Id", package.Id);
            AddAttribute(element, "Version", package.Version);
            AddAttribute(element, "GameVersion", package.GameVersion);
            AddElement(element, "Name", package.Name);
            AddElement(element, "Author", package.Author);
            AddElement(element, "Description", package.Description);
            AddElement(element, "Url", package.Url);
            foreach (ModDependencyRecord dependency in package.Dependencies)
            {
                XElement child = new XElement("Dependency", new XAttribute("Id", dependency.Id));
                // Range is omitted when null, so ReadPackage restores null rather than an empty
                // string.
                AddAttribute(child, "Range", dependency.VersionRange);
                element.Add(child);
            }
            // The element appears when there is problem text or a kind other than None; a kind set
            // with null text writes an empty body, which reads back as an empty string rather than
            // null.
            if (package.Problem != null || package.ProblemKind != ModProblemKind.None)
            {
                XElement problem = new XElement("Problem", new XAttribute("Kind", package.ProblemKind), package.Problem ?? "");
                AddAttribute(problem, "Subject", package.ProblemSubject);
                element.Add(problem);
            }
            if (package.Install != null)
            {
                // A null Hash is written as an empty attribute and reads back as an empty string.
                XElement install = new XElement("Install", new XAttribute("Hash", package.Install.Hash ?? ""));
                // Each list becomes repeated child elements in list order, and ReadPackage
                // collects them back by element name into the matching list.
                install.Add(package.Install.Assemblies.Select(a => new XElement("Assembly", a)));
                install.Add(package.Install.SkippedAssemblies.Select(a => new XElement("SkippedAssembly", a)));
                install.Add(package.Install.Directories.Select(d => new XElement("Directory", d)));
                install.Add(package.Install.Files.Select(f => new XElement("File", f)));
                element.Add(install);
            }
            return element;
        }

        /// <summary>
        /// Skipping null keeps the absent-means-null rule the readers rely on; an empty string is
        /// still written and reads back as empty.
        /// </summary>
        private static void AddAttribute(XElement element, string name, string value)
        {
            if (value != null)
            {
                element.Add(new XAttribute(name, value));
            }
        }

        /// <summary>
        /// A plugin file with no Enabled attribute counts as enabled, the opposite of the package
        /// default.
        /// </summary>
        private static PluginFileRecord ReadPluginFile(XElement element)
        {
            PluginFileRecord file = new PluginFileRecord
            {
                RelativePath = (string)element.Attribute("Path"),
                Enabled = (bool?)element.Attribute("Enabled") ?? true,
                Problem = (string)element.Element("Problem"),
            };
            foreach (XElement plugin in element.Elements("Plugin"))
            {
                // Guid, Name and Version are optional and read back null when absent.
                PluginRecord record = new PluginRecord
                {
                    Guid = (string)plugin.Attribute("Guid"),
                    Name = (string)plugin.Attribute("Name"),
                    Version = (string)plugin.Attribute("Version"),
                };
                foreach (XElement dependency in plugin.Elements("Dependency"))
                {
                    // Soft reads as false when absent, matching WritePluginFile, which writes it
                    // only when true.
                    record.Dependencies.Add(new PluginDependencyRecord
                    {
                        Guid = (string)dependency.Attribute("Guid"),
                        Soft = (bool?)dependency.Attribute("Soft") ?? false,
                        VersionRange = (string)dependency.Attribute("Range"),
                    });
                }
                file.Plugins.Add(record);
            }
            return file;
        }

        private static XElement WritePluginFile(PluginFileRecord file)
        {
            // Path and Enabled are always written, with a null path becoming an empty string.
            XElement element = new XElement("PluginFile", new XAttribute("Path", file.RelativePath ?? ""), new XAttribute("Enabled", file.Enabled));
            foreach (PluginRecord plugin in file.Plugins)
            {
                XElement child = new XElement("Plugin");
                AddAttribute(child, "Guid", plugin.Guid);
                AddAttribute(child, "Name", plugin.Name);
                AddAttribute(child, "Version", plugin.Version);
                foreach (PluginDependencyRecord dependency in plugin.Dependencies)
                {
                    // A null dependency Guid is written as an empty string and so reads back as
                    // empty.
                    XElement node = new XElement("Dependency", new XAttribute("Guid", dependency.Guid ?? ""));
                    if (dependency.Soft)
                    {
                        node.Add(new XAttribute("Soft", true));
                    }
                    AddAttribute(node, "Range", dependency.VersionRange);
                    child.Add(node);
                }
                element.Add(child);
            }
            // Problem goes after the Plugin children; ReadPluginFile finds it by name, so its
            // position does not matter.
            AddElement(element, "Problem", file.Problem);
            return element;
        }

        private static void AddElement(XElement element, string name, string value)
        {
            if (value != null)
            {
                element.Add(new XElement(name, value));
            }
        }

        /// <summary>
        /// A missing attribute or a value TryParse rejects yields the fallback; this TryParse
        /// overload is case-sensitive and also accepts a numeric string, even one naming no member.
        /// </summary>
        private static T ParseEnum<T>(XAttribute attribute, T fallback) where T : struct =>
            attribute != null && System.Enum.TryParse(attribute.Value, out T value) ? value : fallback;
    }

    /// <summary>
    /// Root of a snapshot; the two lists are readonly references, filled in place by Read and
    /// walked by Write.
    /// </summary>
    internal sealed class ModsState
    {
        internal string Loader;
        internal string GameVersion;
        /// <summary>
        /// Stays 0 when read from a file with no ProcessId attribute.
        /// </summary>
        internal int ProcessId;
        internal bool GameVersionMismatch;
        internal readonly List<ModPackageRecord> Packages = new List<ModPackageRecord>();
        internal readonly List<PluginFileRecord> Plugins = new List<PluginFileRecord>();
    }

    /// <summary>
    /// One plugin file, identified by its relative path, which may declare several plugins.
    /// </summary>
    internal sealed class PluginFileRecord
    {
        internal string RelativePath;
        internal bool Enabled;
        internal string Problem;
        internal readonly List<PluginRecord> Plugins = new List<PluginRecord>();
    }

    internal sealed class PluginRecord
    {
        internal string Guid;
        internal string Name;
        internal string Version;
        internal readonly List<PluginDependencyRecord> Dependencies = new List<PluginDependencyRecord>();
    }

    internal sealed class PluginDependencyRecord
    {
        internal string Guid;
        internal bool Soft;
        internal string VersionRange;
    }

    internal sealed class ModPackageRecord
    {
        internal string SourcePath;
        internal bool IsFolder;
        internal bool Enabled;
        internal string Id;
        internal string Name;
        internal string Version;
        internal string Author;
        internal string Description;
        internal string Url;
        internal string GameVersion;
        internal ModRecordState State;
        internal string Problem;
        internal ModProblemKind ProblemKind;
        internal string ProblemSubject;
        internal readonly List<ModDependencyRecord> Dependencies = new List<ModDependencyRecord>();
        /// <summary>
        /// When null, WritePackage writes no Install element.
        /// </summary>
        internal ModInstallRecord Install;

        /// <summary>
        /// Records the failure and drops the install record.
        /// </summary>
        internal void Fail(ModRecordState state, ModProblemKind kind, string problem, string subject = null)
        {
            State = state;
            ProblemKind = kind;
            Problem = problem;
            ProblemSubject = subject;
            // Clearing Install means the next Write emits no Install element for this package.
            Install = null;
        }
    }

    /// <summary>
    /// Id and VersionRange are set only through the constructor and cannot change afterwards.
    /// </summary>
    internal sealed class ModDependencyRecord
    {
        internal ModDependencyRecord(string id, string versionRange)
        {
            Id = id;
            VersionRange = versionRange;
        }

        internal string Id { get; }
        internal string VersionRange { get; }
    }

    /// <summary>
    /// ReadPackage fills these lists in document order from the matching child elements.
    /// </summary>
    internal sealed class ModInstallRecord
    {
        internal readonly List<string> Assemblies = new List<string>();
        internal readonly List<string> SkippedAssemblies = new List<string>();
        internal string Hash;
        internal readonly List<string> Directories = new List<string>();
        internal readonly List<string> Files = new List<string>();
    }
}
