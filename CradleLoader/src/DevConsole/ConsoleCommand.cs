/*
 * Holds one registered console command: its help text, its source and the delegate that runs it.
 * The delegate takes the raw string arguments and returns the command's result.
 */
using System;
using System.Collections.Generic;

namespace CradleLoader.DevConsole {

	/// <summary>A console command: its name, help text and how to run it.</summary>
	internal sealed class ConsoleCommand {

		internal ConsoleCommand(string name, string description, string usage, string source,
			Func<string[], object> invoke) {
			Name = name;
			Description = description;
			Usage = usage;
			Source = source;
			Invoke = invoke;
		}

		internal string Name { get; }
		internal string Description { get; }
		/// <summary>The argument list for display.</summary>
		internal string Usage { get; }
		/// <summary>"CradleLoader" or the name of the mod that registered the command.</summary>
		internal string Source { get; }

		/// <summary>
		/// Takes the command's arguments as strings and returns whatever the command produced.
		/// </summary>
		internal Func<string[], object> Invoke { get; }
		/// <summary>Candidates for the argument at an index.</summary>
		internal Func<int, IEnumerable<string>> Completions { get; set; }
		internal bool FromCode { get; set; }
	}
}
