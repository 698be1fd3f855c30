/*
 * The custom magic known to the game, each under the MGKIND number it was given. Nothing in the
 * loader defines a custom magic yet, so the registry holds none; MagicModule.Initialize marks it
 * ready so the debug tabs can tell an empty registry from one not yet built.
 */
using System.Collections.Generic;
using CradleLoader.Magic.Definitions;
using nel;

namespace CradleLoader.Magic.Game
{
	internal static class MagicRegistry
	{
		private static readonly List<MagicRegistration> registrations = new List<MagicRegistration>();

		internal static bool IsReady { get; set; }

		internal static IEnumerable<MagicRegistration> All => registrations;

		internal static bool IsCustom(MGKIND kind)
		{
			return registrations.Exists(r => r.Kind == kind);
		}
	}

	/// <summary>A custom magic and the MGKIND number the game knows it by.</summary>
	internal sealed class MagicRegistration
	{
		internal MagicRegistration(MGKIND kind, MagicDefinition definition)
		{
			Kind = kind;
			Definition = definition;
		}

		internal MGKIND Kind { get; }

		internal MagicDefinition Definition { get; }
	}
}
