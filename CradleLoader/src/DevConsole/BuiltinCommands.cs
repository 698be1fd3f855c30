/*
 * Built-in console commands for help, output, scripting, listing mods and errors, and reading or
 * changing values by path. Each attributed method returns text as the command's output, or throws
 * ConsoleUsageException when the input is bad. The exception is run, which returns an iterator so
 * a script can pause across frames. The script runner sends each line back through
 * CommandRegistry.Execute and finishes any coroutines that command produced before it reads the
 * next line, so a script's commands run strictly one after another. The path commands pass their
 * argument to ObjectPaths and format the result with ConsoleValues.
 */
using BepInEx;
using CradleLoader.API;
using CradleLoader.Loader;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using static CradleLoader.DevConsole.ObjectPaths;

namespace CradleLoader.DevConsole {

	internal static class BuiltinCommands {

		[CLCommand("help", Description = "List the commands, or show how to use one.")]
		[CLCommandCompletion(0, "command")]
		private static string Help(string command = null) {
			// Given a name, this shows only that command, and an unknown name is a usage error
			// rather than an empty result.
			if (command != null) {
				var c = CommandRegistry.Find(command)
					?? throw new ConsoleUsageException($"Unknown command '{command}'.");
				return $"{c.Name} {c.Usage}\n  {c.Description}\n  (from {c.Source})";
			}
			var sb = new StringBuilder();
			// Commands are grouped by Source, with the CradleLoader group first and the other
			// sources after it in name order.
			foreach (var source in CommandRegistry.All.GroupBy(c => c.Source)
				.OrderBy(g => g.Key == "CradleLoader" ? 0 : 1).ThenBy(g => g.Key)) {
				sb.Append($"-- {source.Key} --\n");
				// A command without arguments has an empty Usage, so no extra space is written
				// after its name.
				foreach (var c in source)
					sb.Append("  ").Append(c.Name).Append(c.Usage.Length > 0 ? " " + c.Usage : "")
						.Append("   ").Append(c.Description).Append('\n');
			}
			sb.Append("Arguments with spaces go in \"quotes\"; separate several commands with ;. "
				+ "Paths for get/set/call: Type.member[index].member, _ is the last result.");
			return sb.ToString();
		}

		[CLCommand("clear", Description = "Clear the console.")]
		private static void Clear() => ConsoleLog.Clear();

		[CLCommand("echo", Description = "Print the text.")]
		private static string Echo(params string[] text) => string.Join(" ", text);

		[CLCommand("log", Description = "Which BepInEx log messages show up here: Off, Errors, Warnings or Full (for this session; the default is in the settings).")]
		private static string Log(ConsoleLogLevel? level = null) {
			// With no level given, the setting stays as it is and is only reported.
			if (level.HasValue)
				ConsoleLog.SetLogLevel(level.Value);
			return "Log messages: " + ConsoleLog.Level;
		}

		[CLCommand("run", Description = "Run the commands in a text file, one per line (# comments; wait <frames> or wait <seconds>s pauses). Relative paths start in BepInEx/config/CradleLoader/.")]
		private static IEnumerator Run(string file) {
			// A relative name such as setup.txt becomes ConfigPath/CradleLoader/setup.txt, while a
			// rooted path is used unchanged.
			var path = Path.IsPathRooted(file) ? file
				: Path.Combine(Paths.ConfigPath, "CradleLoader", file);
			// Run has no yield, so this check and the file read happen as soon as the command is
			// called, before the returned iterator is stepped.
			if (!File.Exists(path))
				throw new ConsoleUsageException($"No file {path}.");
			return RunLines(path, File.ReadAllLines(path));
		}

		private static IEnumerator RunLines(string path, string[] lines) {
			ConsoleLog.Add("Running " + path + " (" + lines.Length + " lines)", ConsoleLineKind.Dim);
			var failed = 0;
			foreach (var raw in lines) {
				var line = raw.Trim();
				if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
					continue;
				// A bare wait counts as a failed line instead of a zero-length pause.
				if (string.Equals(line, "wait", StringComparison.OrdinalIgnoreCase)) {
					ConsoleLog.Add("wait needs a number of frames or seconds, like wait 30 or wait 1.5s.", ConsoleLineKind.Error);
					failed++;
				} else if (line.StartsWith("wait ", StringComparison.OrdinalIgnoreCase)) {
					var rest = line.Substring(5).Trim();
					// A trailing s means real-time seconds read with the invariant culture, so
					// wait 1.5s pauses for one and a half seconds. Otherwise the number is a frame
					// count: wait 30 yields 30 times, and zero or a negative count yields nothing.
					if (rest.EndsWith("s", StringComparison.OrdinalIgnoreCase)
						&& float.TryParse(rest.TrimEnd('s', 'S'), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
						yield return new WaitForSecondsRealtime(seconds);
					else if (int.TryParse(rest, out var frames))
						for (var i = 0; i < frames; i++)
							yield return null;
					else {
						ConsoleLog.Add($"wait: can't read '{rest}'.", ConsoleLineKind.Error);
						failed++;
					}
				} else {
					var coroutines = new List<IEnumerator>();
					// The line runs at once, and Execute is handed the list that is stepped
					// through below. A false result only adds to the failure count, so the script
					// carries on.
					if (!CommandRegistry.Execute(line, echo: true, coroutines))
						failed++;
					// Each coroutine is finished through ConsoleRuntime.Guard before the next
					// line, and one more frame passes after every command line.
					foreach (var c in coroutines)
						yield return ConsoleRuntime.Guard(c, "run");
					yield return null;
				}
			}
			// The summary line is marked Success only when no line failed.
			ConsoleLog.Add("Done: " + path + (failed == 0 ? "" : " (" + failed + " failed)"),
				failed == 0 ? ConsoleLineKind.Success : ConsoleLineKind.Error);
		}

		// ------------------------------------------------------------------
		//  Mods and errors
		// ------------------------------------------------------------------

		[CLCommand("mods", Description = "List the mod packages and BepInEx plugins.")]
		private static string Mods() {
			var sb = new StringBuilder();
			sb.Append("Packages:\n");
			foreach (var p in CLAPI.Modules.Packages) {
				sb.Append($"  {p.Id} {p.Version}  {p.Name}  [{p.State}]\n");
				if (!string.IsNullOrEmpty(p.Problem))
					sb.Append("      ").Append(p.Problem.Replace("\n", "\n      ")).Append('\n');
			}
			sb.Append("Plugins:\n");
			foreach (var p in CLAPI.Modules.Plugins)
				sb.Append($"  {p.Metadata.GUID} {p.Metadata.Version}  {p.Metadata.Name}\n");
			return sb.ToString().TrimEnd();
		}

		[CLCommand("errors", Description = "Errors reported by CradleLoader and mods this run (details are in BepInEx/LogOutput.log).")]
		private static string Errors() {
			var entries = CradleLoader.Errors.ErrorLog.Entries;
			if (entries.Length == 0)
				return "No errors this run.";
			// Each entry is described by CLErrorNotice, with its site appended when one is
			// recorded.
			var text = string.Join("\n", entries.Select(e =>
				"  " + Title.CLErrorNotice.Describe(e) + (e.Site == null ? "" : "  at " + e.Site)));
			if (CradleLoader.Errors.ErrorLog.Unlisted > 0)
				text += "\n  (" + CradleLoader.Errors.ErrorLog.Unlisted + " more kinds are not listed; see BepInEx/LogOutput.log)";
			return text;
		}

		// ------------------------------------------------------------------
		//  C# paths
		// ------------------------------------------------------------------

		[CLCommand("find", Description = "Find types whose name contains the text (for get/set/call/members).")]
		private static string Find(string text) {
			// At most 60 types are shown, and nested type names print with dots instead of plus
			// signs.
			var types = FindTypes(text).Take(60).ToList();
			return types.Count == 0
				? $"No type contains '{text}'."
				: string.Join("\n", types.Select(t => $"  {t.FullName.Replace('+', '.')}  ({t.Assembly.GetName().Name})"));
		}

		[CLCommand("members", Description = "List the fields, properties and methods of a type or value, optionally only those whose name contains the filter.")]
		private static string Members(string path, string filter = "") => ObjectPaths.Members(path, filter);

		[CLCommand("get", Description = "Show a value, e.g. get MTR.AItemIcon.Length or get NelItem.OData[\"fruit_mushroom\"].price.")]
		private static string Get(string path) => ConsoleValues.Format(ObjectPaths.Get(path));

		[CLCommand("set", Description = "Set a field or property, e.g. set Type.field 5.")]
		private static string Set(string path, string value)
			=> path + " = " + ConsoleValues.Format(ObjectPaths.Set(path, value));

		[CLCommand("call", Description = "Call a method with arguments, e.g. call CLAPI.Game.Economy.Add Gold 100.")]
		private static string Call(string path, params string[] args) {
			var result = ObjectPaths.Call(path, args);
			// A VoidResult prints through its own ToString rather than the value formatter.
			return result is VoidResult ? result.ToString() : ConsoleValues.Format(result);
		}
	}
}
