/*
 * Console command 'ai reload' that re-reads behavior tree files from the trees folder while the
 * game runs. Without a file argument, every .cai file under the folder, subfolders included, is
 * loaded. With one, it is matched first as a path relative to the folder and then by bare file
 * name, with '.cai' added when missing. Each file goes through BehaviorRepository.LoadFile, and
 * the reply counts successes and lists every failure with its relative path and error.
 */
using System.Linq;

namespace CradleLoader.AI;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CradleLoader.DevConsole;

/// <summary>Developer commands for AI tuning that must not require a game restart.</summary>
internal static class AiCommands
{
    [CLCommand("ai", Description = "AI behavior trees. 'ai reload' re-reads the .cai files in the trees folder (or just one, by file name); SubTrees that use it update too.", Usage = "reload [file]")]
    private static string Ai(string action = null, string file = null)
    {
        if (action == null) { throw new ConsoleUsageException("Say what to do."); }
        // The action name matches without case.
        if (!string.Equals(action, "reload", System.StringComparison.OrdinalIgnoreCase))
        { throw new ConsoleUsageException("Unknown action '" + action + "'."); }
        string treesDir = AIModule.TreesDirectory;
        return file == null ? ReloadAll(treesDir) : ReloadOne(treesDir, file);
    }

    /// Reloads every <c>.cai</c> file in the trees folder, including subfolders.
    private static string ReloadAll(string treesDir)
    {
        var files = FindFiles(treesDir);
        return files.Count == 0 ? "No .cai files in " + treesDir + "." : Reload(treesDir, files);
    }

    /// Reloads the <c>.cai</c> files whose name or path matches <paramref name="file"/>.
    private static string ReloadOne(string treesDir, string file)
    {
        if (System.IO.Path.IsPathRooted(file)) { throw new ConsoleUsageException("Give a file name, or a path relative to " + treesDir + "."); }
        var paths = FindFiles(treesDir);
        string wanted = System.IO.Path.GetFullPath(System.IO.Path.Combine(treesDir, file));
        // Matches are drawn only from files found under the trees folder, so a relative path can
        // never select anything outside it. The comparison ignores case.
        var matches = paths.Where(p => string.Equals(System.IO.Path.GetFullPath(p), wanted, System.StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count == 0)
        {
            // For example, 'guard' becomes 'guard.cai' and matches trees/a/guard.cai and
            // trees/b/guard.cai alike, which raises the error below.
            string name = file.EndsWith(".cai", System.StringComparison.OrdinalIgnoreCase) ? file : file + ".cai";
            matches = paths.Where(p => string.Equals(System.IO.Path.GetFileName(p), name, System.StringComparison.OrdinalIgnoreCase)).ToList();
            // A bare file name may match more than one file if the layer keeps copies in different
            // subfolders; then make the choice explicit rather than guessing which one was meant.
            if (matches.Count > 1) { throw new ConsoleUsageException("'" + file + "' is in more than one folder: " + string.Join(", ", matches.Select(p => System.IO.Path.GetRelativePath(treesDir, p))) + ". Give the path relative to the trees folder."); }
        }
        if (matches.Count == 0) { throw new ConsoleUsageException("No .cai file named '" + file + "' in " + treesDir + "."); }
        return Reload(treesDir, matches);
    }

    /// Reloads already-located <c>.cai</c> files and summarises which of them failed.
    private static string Reload(string treesDir, List<string> paths)
    {
        int ok = 0;
        var failed = new List<string>();
        foreach (string path in paths)
        {
            string error = BehaviorRepository.LoadFile(path);
            if (error == null) { ok++; }
            else { failed.Add(System.IO.Path.GetRelativePath(treesDir, path) + ": " + error.Replace("\n", "\n    ")); }
        }
        var result = new StringBuilder();
        // Two successes and one failure give 'Reloaded 2 .cai files.' followed by a 'Failed 1'
        // block.
        result.Append("Reloaded ").Append(ok).Append(ok == 1 ? " .cai file." : " .cai files.");
        if (failed.Count > 0)
        {
            result.Append("\nFailed ").Append(failed.Count).Append(" (the previous version stays in use):");
            foreach (string f in failed) { result.Append("\n  ").Append(f); }
        }
        return result.ToString();
    }

    /// Every <c>*.cai</c> file under <paramref name="treesDir"/>, including subfolders.
    private static List<string> FindFiles(string treesDir)
    {
        // A missing trees folder gives an empty list. ReloadAll then reports no files, and
        // ReloadOne reports no match.
        return Directory.Exists(treesDir)
            ? Directory.EnumerateFiles(treesDir, "*.cai", SearchOption.AllDirectories).ToList()
            : new List<string>();
    }
}
