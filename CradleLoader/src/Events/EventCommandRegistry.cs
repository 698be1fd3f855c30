/*
 * Collects mod-defined event commands and runs them. ScanAll walks every plugin assembly for
 * static methods marked with CLEventCommandAttribute, and RegisterAttributed checks each one's
 * signature and name, binds it to a delegate and passes it to Add, which refuses reserved or
 * already-taken names. All results live in the shared static Commands dictionary, so ScanAll must
 * run before scripts can reach mod commands, and the first registration of a name wins. The read
 * hook looks up each script line with TryGet and runs the handler through Dispatch.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Core.Logging.Interpolation;
using CradleLoader.Errors;
using CradleLoader.Loader;

namespace CradleLoader.Events
{
	internal sealed class EventCommand
	{
		internal EventCommand(string name, string source, Func<string[], EventCommandResult> handler)
		{
			Name = name;
			Source = source;
			Handler = handler;
		}

		internal string Name { get; }
		internal string Source { get; }
		internal Func<string[], EventCommandResult> Handler { get; }
	}

	internal static class EventCommandRegistry
	{
		/// <summary>
		/// Example: "MY_CMD2" matches, while "2CMD" (leading digit) and "MY-CMD" (hyphen) do not.
		/// </summary>
		private static readonly Regex NamePattern = new Regex("^[A-Z_][A-Z0-9_]*$", RegexOptions.CultureInvariant);
		private const string Tag = "[CradleLoader.Events]";

		/// <summary>
		/// Keys are always uppercase because they come from TryNormalize; TryGet uppercases its
		/// input to match.
		/// </summary>
		private static readonly Dictionary<string, EventCommand> Commands = new Dictionary<string, EventCommand>(StringComparer.Ordinal);

		/// <summary>
		/// Trims and uppercases before matching, so " my_cmd " gives key "MY_CMD"; on any failure
		/// key stays null and the result is false.
		/// </summary>
		internal static bool TryNormalize(string name, out string key)
		{
			key = null;
			if (string.IsNullOrWhiteSpace(name)) return false;
			string n = name.Trim().ToUpperInvariant();
			if (!NamePattern.IsMatch(n)) return false;
			key = n;
			return true;
		}

		internal static bool TryGet(string cmd, out EventCommand command)
		{
			command = null;
			// An empty registry is answered before any uppercasing, so scripts run by mod-free
			// setups pay almost nothing per line.
			if (Commands.Count == 0 || string.IsNullOrEmpty(cmd)) return false;
			return Commands.TryGetValue(cmd.ToUpperInvariant(), out command);
		}

		/// <summary>
		/// Reports each refusal against the refused mod's source, not against the mod that holds
		/// the name.
		/// </summary>
		internal static bool Add(string key, Func<string[], EventCommandResult> handler, string source, string who)
		{
			if (EventCommandNames.IsReserved(key))
			{
				ErrorLog.ReportContent(source, Tag + " " + who + " cannot register '" + key + "': it is a vanilla or built-in event command.");
				return false;
			}
			EventCommand existing;
			if (Commands.TryGetValue(key, out existing))
			{
				ErrorLog.ReportContent(source, Tag + " " + who + " cannot register '" + key + "': it is already registered by " + existing.Source + ".");
				return false;
			}
			// Reached only when the key is neither reserved nor present, so this assignment never
			// overwrites an entry.
			Commands[key] = new EventCommand(key, source, handler);
			return true;
		}

		/// <summary>
		/// Registration order follows the order of the assemblies and types, which decides which
		/// mod wins a clashing name.
		/// </summary>
		internal static void ScanAll()
		{
			foreach (Assembly asm in CLAPI.Modules.PluginAssemblies)
			{
				// Falls back to the assembly's simple name when no mod name is known for it.
				string source = ModulesAPI.ModNameOf(asm) ?? asm.GetName().Name;
				foreach (Type type in CLAPI.Types.Of(asm))
				{
					MethodInfo[] methods;
					// A type whose methods cannot be read is logged and skipped, so one broken
					// type does not stop the scan.
					try
					{
						methods = type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
					}
					catch (Exception e)
					{
						Plugin.Logger.LogWarning($"{Tag} Could not read methods of {type.FullName}: {e.Message}");
						continue;
					}
					foreach (MethodInfo m in methods)
					{
						CLEventCommandAttribute attribute = m.GetCustomAttribute<CLEventCommandAttribute>();
						if (attribute == null) continue;
						RegisterAttributed(m, attribute, source);
					}
				}
			}
		}

		private static void RegisterAttributed(MethodInfo method, CLEventCommandAttribute attribute, string source)
		{
			string who = "[CLEventCommand] " + method.DeclaringType?.FullName + "." + method.Name;
			// The scan includes non-public methods so that a marked private method is reported
			// here instead of being silently ignored.
			if (!method.IsPublic || !method.IsStatic)
			{
				ErrorLog.ReportContent(source, Tag + " " + who + " is rejected: the method must be public static.");
				return;
			}
			ParameterInfo[] parameters = method.GetParameters();
			// Open generic methods are refused because CreateDelegate cannot bind them to a closed
			// Func.
			if (method.ReturnType != typeof(EventCommandResult) || method.ContainsGenericParameters || parameters.Length != 1 || parameters[0].ParameterType != typeof(string[]))
			{
				ErrorLog.ReportContent(source, Tag + " " + who + " is rejected: the signature must be 'public static EventCommandResult " + method.Name + "(string[] args)'.");
				return;
			}
			string key;
			if (!TryNormalize(attribute.Name, out key))
			{
				ErrorLog.ReportContent(source, Tag + " " + who + " is rejected: invalid command name '" + attribute.Name + "'.");
				return;
			}
			Func<string[], EventCommandResult> handler;
			try
			{
				handler = (Func<string[], EventCommandResult>)Delegate.CreateDelegate(typeof(Func<string[], EventCommandResult>), method);
			}
			catch (Exception e)
			{
				CLAPI.Errors.Report(e, "binding event command " + method.DeclaringType?.FullName + "." + method.Name + " from " + source);
				return;
			}
			Add(key, handler, source, who);
		}

		/// <summary>
		/// Turns a thrown exception and any undefined enum value, such as (EventCommandResult)42,
		/// into Error. An exception is reported, and the resulting Error is then also logged with
		/// the arguments.
		/// </summary>
		internal static EventCommandResult Dispatch(EventCommand command, string[] args, string where)
		{
			EventCommandResult result;
			try
			{
				result = command.Handler(args);
			}
			catch (Exception e)
			{
				CLAPI.Errors.Report(e, "event command " + command.Name + " from " + command.Source + EventLine.At(where));
				result = EventCommandResult.Error;
			}
			if (!Enum.IsDefined(typeof(EventCommandResult), result))
			{
				ErrorLog.ReportContent(command.Source, string.Format("{0} '{1}' from {2} returned an unknown result ({3}){4}.", Tag, command.Name, command.Source, (int)result, EventLine.At(where)));
				return EventCommandResult.Error;
			}
			if (result == EventCommandResult.Error)
				Plugin.Logger.LogError($"{Tag} '{command.Name}' with args [{string.Join(", ", args)}] failed (from {command.Source}){EventLine.At(where)}.");
			return result;
		}
	}
}
