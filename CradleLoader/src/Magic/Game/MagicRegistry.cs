/*
 * The custom magic known to the game, each under the MGKIND number it was given. Scan registers
 * every [CLMagic] class of the loaded mods: a bad id, an id another mod holds or a class without a
 * spell script is reported to its mod and skipped; the number comes from the persistent MGKIND
 * extender, so an id keeps it across starts. MagicModule.Initialize scans and marks the registry
 * ready so the debug tabs can tell an empty registry from one not yet built.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CradleLoader.Enums;
using CradleLoader.Errors;
using CradleLoader.Magic.Definitions;
using CradleLoader.Magic.Runtime;
using CradleLoader.Res;
using nel;

namespace CradleLoader.Magic.Game
{
	internal static class MagicRegistry
	{
		private const string Tag = "[CradleLoader.Magic]";

		/// <summary>Custom numbers start here, clear of the game's own kinds.</summary>
		private const long FirstKind = 1000;

		/// <summary>A letter first, so the MGKIND name the id becomes is never numeric.</summary>
		private static readonly Regex IdPattern = new Regex("^[A-Za-z][A-Za-z0-9_.\\-]*$", RegexOptions.CultureInvariant);

		private static readonly List<MagicRegistration> registrations = new List<MagicRegistration>();

		internal static bool IsReady { get; set; }

		internal static IEnumerable<MagicRegistration> All => registrations;

		internal static bool IsCustom(MGKIND kind)
		{
			return registrations.Exists(r => r.Kind == kind);
		}

		internal static MagicRegistration Find(MGKIND kind)
		{
			return registrations.Find(r => r.Kind == kind);
		}

		internal static void Scan()
		{
			foreach ((Type type, CLMagicAttribute attribute) in CLAPI.Types.InPluginsWith<CLMagicAttribute>())
			{
				string source = CradleLoader.Loader.ModulesAPI.ModNameOf(type.Assembly) ?? type.Assembly.GetName().Name;
				try { TryRegister(type, attribute, source); }
				catch (Exception exception) { CLAPI.Errors.Report(exception, "registering magic class " + type.FullName + " from " + source); }
			}
			Plugin.Logger.LogInfo($"{Tag} Registered {registrations.Count} custom magic(s).");
		}

		private static void TryRegister(Type type, CLMagicAttribute attribute, string source)
		{
			string who = "[CLMagic] " + type.FullName + " (" + source + ")";
			string id = attribute.Id ?? "";
			if (!IdPattern.IsMatch(id) || Enum.TryParse(id, true, out MGKIND _))
			{
				ErrorLog.ReportContent(source, Tag + " " + who + " is rejected: the id '" + id + "' must start with a letter, hold only letters, digits, '_', '.' or '-', and not be a game magic's name.");
				return;
			}
			MagicRegistration held = registrations.Find(r => r.Definition.Id == id);
			if (held != null)
			{
				ErrorLog.ReportContent(source, Tag + " " + who + " is rejected: the id '" + id + "' is already registered by " + held.Owner + ".");
				return;
			}
			MethodInfo castMethod = type.GetMethod("Cast", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(MagicCast) }, null);
			if (castMethod == null || castMethod.ReturnType != typeof(Task))
			{
				ErrorLog.ReportContent(source, Tag + " " + who + " is rejected: it needs a static Task Cast(MagicCast) method.");
				return;
			}

			EnumExtension<MGKIND> kind = CLAPI.Enums.For<MGKIND>(EnumAllocation.Persistent(FirstKind)).Add(id);
			registrations.Add(new MagicRegistration(kind.Value, new MagicDefinition(id, attribute.Name), source,
				(Func<MagicCast, Task>)castMethod.CreateDelegate(typeof(Func<MagicCast, Task>)),
				CLAPI.Res.For(CradleLoader.Loader.ModulesAPI.ModIdOf(type.Assembly) ?? type.Assembly.GetName().Name)
					.Mount(CLAPI.Paths.DefaultResRootOf(type.Assembly), 0)));
		}
	}

	/// <summary>A custom magic, the MGKIND number the game knows it by, its mod, its spell script and its mod's Res/.</summary>
	internal sealed class MagicRegistration
	{
		internal MagicRegistration(MGKIND kind, MagicDefinition definition, string owner, Func<MagicCast, Task> script, ModResources resources)
		{
			Kind = kind;
			Definition = definition;
			Owner = owner;
			Script = script;
			Resources = resources;
		}

		internal MGKIND Kind { get; }

		internal MagicDefinition Definition { get; }

		internal string Owner { get; }

		internal Func<MagicCast, Task> Script { get; }

		internal ModResources Resources { get; }
	}
}
