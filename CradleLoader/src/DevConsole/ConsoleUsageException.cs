/*
 * A command's usage error, whose only content is its message.
 */
using System;

namespace CradleLoader.DevConsole {

	/// <summary>A user error in a command's arguments.</summary>
	internal sealed class ConsoleUsageException : Exception {
		internal ConsoleUsageException(string message) : base(message) { }
	}
}
