/*
 * Saves and loads the mod manager's whole state as one XML document. Read parses a ModsState root
 * into a ModsState with its Package and PluginFile children, and Write builds the same tree and
 * stores it through a temporary file. Each record type has a matched pair of private reader and
 * writer methods. Writers leave out attributes and elements whose value is null, so the reader's
 * nullable casts give null back. Read returns null instead of a partial state when the file is
 * missing or its root name or Format does not match, so callers can treat an unusable file like no
 * file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace CradleLoader.Loader.Packages;

internal static class ModStateFile
{
    /// <summary>
    /// Written on every save and compared exactly on load; a file that carries any other value is
    /// ignored by Read.
    /// </summary>
    internal const string Format = "1";

    internal static ModsState Read(string path)
    {
        if (!File.Exists(path))
            return null;

        XElement root;
        // XDocument.Load throws on malformed XML and nothing here catches it, so only a well
        // formed file with the wrong root or Format yields null.
        using (var stream = File.OpenRead(path))
            root = XDocument.Load(stream).Root;
        // Only the root name and Format are checked; Loader, GameVersion and the rest are taken as
        // they are.
        if (root?.Name.LocalName != "ModsState" || (string) root.Attribute("Format") != Format)
            return null;

        // Missing attributes fall back to ProcessId 0 and GameVersionMismatch false, while Loader
        // and GameVersion stay null.
        var state = new ModsState
        {
            Loader = (string) root.Attribute("Loader"),
            GameVersion = (string) root.Attribute("GameVersion"),
            ProcessId = (int?) root.Attribute("ProcessId") ?? 0,
            GameVersionMismatch = (bool?) root.Attribute("GameVersionMismatch") ?? false,
        };
        foreach (var element in root.Elements("Package"))
            state.Packages.Add(ReadPackage(element));
        foreach (var element in root.Elements("PluginFile"))
            state.Plugins.Add(ReadPluginFile(element));
        return state;
    }

    internal static void Write(string path, ModsState state)
    {
        // A null Loader or GameVersion is written as an empty attribute, so a later Read gives an
        // empty string, not null. Read never looks at the Time stamp.
        var root = new XElement("ModsState",
            new XAttribute("Format", Format),
            new XAttribute("Loader", state.Loader ?? ""),
            new XAttribute("GameVersion", state.GameVersion ?? ""),
            new XAttribute("ProcessId", state.ProcessId),
            new XAttribute("Time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
        // Written only when true; Read turns a missing attribute into false, so the value survives
        // a round trip.
        if (state.GameVersionMismatch)
            root.Add(new XAttribute("GameVersionMismatch", true));

        foreach (var package in state.Packages)
            root.Add(WritePackage(package));
        foreach (var file in state.Plugins)
            root.Add(WritePluginFile(file));

        // Creates the parent folder if it does not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The temporary file sits beside the target because File.Replace needs both files on one
        // volume.
        var partial = path + ".tmp";
        // UTF8Encoding(false) writes no byte order mark.
        var settings = new XmlWriterSettings {Indent = true, Encoding = new System.Text.UTF8Encoding(false)};
        // The writer is disposed before the swap, so the temporary file is complete and closed.
        // File.Replace needs an existing target, so the first save moves the file instead.
        using (var writer = XmlWriter.Create(partial, settings))
            new XDocument(root).Save(writer);
        // Replaced in one step so a reader (or a crash) never sees a half written file.
        if (File.Exists(path))
            File.Replace(partial, path, null);
        else
            File.Move(partial, path);
    }

    /// <summary>
    /// Mirrors WritePackage. A missing Folder or Enabled reads as false, and a missing or
    /// unrecognised State reads as Invalid.
    /// </summary>
    private static ModPackageRecord ReadPackage(XElement element)
    {
        var package = new ModPackageRecord
        {
            SourcePath = (string) element.Attribute("Source"),
            IsFolder = (bool?) element.Attribute("Folder") ?? false,
            Enabled = (bool?) element.Attribute("Enabled") ?? false,
            State = ParseEnum(element.Attribute("State"), ModRecordState.Invalid),
            Id = (string) element.Attribute("Id"),
            Version = (string) element.Attribute("Version"),
            GameVersion = (string) element.Attribute("GameVersion"),
            Name = (string) element.Element("Name"),
            Author = (string) element.Element("Author"),
            Description = (string) element.Element("Description"),
            Url = (string) element.Element("Url"),
        };
        // A Dependency element without a Range attribute gives a null VersionRange, the same value
        // WritePackage leaves out.
        foreach (var dependency in element.Elements("Dependency"))
            package.Dependencies.Add(new ModDependencyRecord((string) dependency.Attribute("Id"), (string) dependency.Attribute("Range")));

        // Without a Problem element, ProblemKind, ProblemSubject and Problem keep their defaults.
        // With one, a missing or unknown Kind becomes Other.
        var problem = element.Element("Problem");
        if (problem != null)
        {
            package.ProblemKind = ParseEnum(problem.Attribute("Kind"), ModProblemKind.Other);
            package.ProblemSubject = (string) problem.Attribute("Subject");
            package.Problem = problem.Value;
        }

        // A package that was written without install data comes back with Install null.
        var install = element.Element("Install");
        if (install == null)
            return package;
        package.Install = new ModInstallRecord {Hash = (string) install.Attribute("Hash")};
        package.Install.Assemblies.AddRange(install.Elements("Assembly").Select(e => e.Value));
        package.Install.SkippedAssemblies.AddRange(install.Elements("SkippedAssembly").Select(e => e.Value));
        package.Install.Directories.AddRange(install.Elements("Directory").Select(e => e.Value));
        package.Install.Files.AddRange(install.Elements("File").Select(e => e.Value));
        return package;
    }

    /// <summary>
    /// Source, Folder, Enabled and State are always written. XAttribute stores the enum by its
    /// name, which ParseEnum turns back into the value, and stores the booleans as true or false,
    /// which the bool? casts accept.
    /// </summary>
    private static XElement WritePackage(ModPackageRecord package)
    {
        var element = new XElement("Package",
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
        foreach (var dependency in package.Dependencies)
        {
            var dependencyElement = new XElement("Dependency", new XAttribute("Id", dependency.Id));
            AddAttribute(dependencyElement, "Range", dependency.VersionRange);
            element.Add(dependencyElement);
        }

        // A problem is written when either the text or the kind is set. Null text becomes empty
        // element content, so it reads back as an empty string.
        if (package.Problem != null || package.ProblemKind != ModProblemKind.None)
        {
            var problem = new XElement("Problem", new XAttribute("Kind", package.ProblemKind), package.Problem ?? "");
            AddAttribute(problem, "Subject", package.ProblemSubject);
            element.Add(problem);
        }

        if (package.Install != null)
        {
            // An Install with a null Hash is written with an empty Hash attribute.
            var install = new XElement("Install", new XAttribute("Hash", package.Install.Hash ?? ""));
            install.Add(package.Install.Assemblies.Select(a => new XElement("Assembly", a)));
            install.Add(package.Install.SkippedAssemblies.Select(a => new XElement("SkippedAssembly", a)));
            install.Add(package.Install.Directories.Select(d => new XElement("Directory", d)));
            install.Add(package.Install.Files.Select(f => new XElement("File", f)));
            element.Add(install);
        }

        return element;
    }

    /// <summary>
    /// The attribute is left out rather than written empty, so the reader's string cast returns
    /// null again.
    /// </summary>
    private static void AddAttribute(XElement element, string name, string value)
    {
        if (value != null)
            element.Add(new XAttribute(name, value));
    }

    /// <summary>
    /// Unlike a package, a plugin file without an Enabled attribute counts as enabled.
    /// </summary>
    private static PluginFileRecord ReadPluginFile(XElement element)
    {
        var file = new PluginFileRecord
        {
            RelativePath = (string) element.Attribute("Path"),
            Enabled = (bool?) element.Attribute("Enabled") ?? true,
            Problem = (string) element.Element("Problem"),
        };
        foreach (var pluginElement in element.Elements("Plugin"))
        {
            var plugin = new PluginRecord
            {
                Guid = (string) pluginElement.Attribute("Guid"),
                Name = (string) pluginElement.Attribute("Name"),
                Version = (string) pluginElement.Attribute("Version"),
            };
            // Soft defaults to false, matching WritePluginFile, which writes it only when true.
            foreach (var dependencyElement in pluginElement.Elements("Dependency"))
                plugin.Dependencies.Add(new PluginDependencyRecord
                {
                    Guid = (string) dependencyElement.Attribute("Guid"),
                    Soft = (bool?) dependencyElement.Attribute("Soft") ?? false,
                    VersionRange = (string) dependencyElement.Attribute("Range"),
                });
            file.Plugins.Add(plugin);
        }
        return file;
    }

    private static XElement WritePluginFile(PluginFileRecord file)
    {
        // Path and Enabled are always written, and a null path becomes an empty one.
        var element = new XElement("PluginFile", new XAttribute("Path", file.RelativePath ?? ""), new XAttribute("Enabled", file.Enabled));
        foreach (var plugin in file.Plugins)
        {
            var pluginElement = new XElement("Plugin");
            AddAttribute(pluginElement, "Guid", plugin.Guid);
            AddAttribute(pluginElement, "Name", plugin.Name);
            AddAttribute(pluginElement, "Version", plugin.Version);
            foreach (var dependency in plugin.Dependencies)
            {
                var dependencyElement = new XElement("Dependency", new XAttribute("Guid", dependency.Guid ?? ""));
                if (dependency.Soft)
                    dependencyElement.Add(new XAttribute("Soft", true));
                AddAttribute(dependencyElement, "Range", dependency.VersionRange);
                pluginElement.Add(dependencyElement);
            }
            element.Add(pluginElement);
        }
        // The Problem element follows the Plugin elements. ReadPluginFile finds it by name, so its
        // position does not matter.
        AddElement(element, "Problem", file.Problem);
        return element;
    }

    private static void AddElement(XElement element, string name, string value)
    {
        if (value != null)
            element.Add(new XElement(name, value));
    }

    /// <summary>
    /// Returns fallback when the attribute is absent or its text is not a name of T; Enum.TryParse
    /// in this form is case sensitive.
    /// </summary>
    private static T ParseEnum<T>(XAttribute attribute, T fallback) where T : struct
        => attribute != null && Enum.TryParse(attribute.Value, out T value) ? value : fallback;
}

/// <summary>
/// Holds everything Read and Write exchange: the header fields and the two record lists, which
/// start empty and are never replaced.
/// </summary>
internal sealed class ModsState
{
    internal string Loader;
    internal string GameVersion;
    internal int ProcessId;
    internal bool GameVersionMismatch;
    internal readonly List<ModPackageRecord> Packages = new List<ModPackageRecord>();
    internal readonly List<PluginFileRecord> Plugins = new List<PluginFileRecord>();
}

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
    internal readonly List<ModDependencyRecord> Dependencies = new List<ModDependencyRecord>();

    internal ModRecordState State;
    internal string Problem;
    internal ModProblemKind ProblemKind;
    internal string ProblemSubject;
    internal ModInstallRecord Install;

    /// <summary>
    /// Sets the failure state and problem and drops Install, so WritePackage writes no Install
    /// element for a failed package. A subject left at null means the Subject attribute is left
    /// out.
    /// </summary>
    internal void Fail(ModRecordState state, ModProblemKind kind, string problem, string subject = null)
    {
        State = state;
        ProblemKind = kind;
        Problem = problem;
        ProblemSubject = subject;
        Install = null;
    }
}

/// <summary>
/// Id and range are fixed at construction. VersionRange is null when no range was stored.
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
/// Install data for a package; Fail discards the whole record.
/// </summary>
internal sealed class ModInstallRecord
{
    internal string Hash;
    internal readonly List<string> Assemblies = new List<string>();
    internal readonly List<string> SkippedAssemblies = new List<string>();
    internal readonly List<string> Directories = new List<string>();
    internal readonly List<string> Files = new List<string>();
}
