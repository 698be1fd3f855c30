/*
 * Name lookups for magic. GetNumericId answers the number the game knows a magic by: a magic in
 * the registry by its definition id, otherwise a member of the game's MGKIND by name.
 */
using System;
using CradleLoader.Magic.Game;

namespace CradleLoader.Magic
{
	public static class MagicAPI
	{
		/// <summary>
		/// The MGKIND number of <paramref name="magicId"/>, or 0 when no magic has that name. Case
		/// is ignored for MGKIND names, so "fireball" and "FIREBALL" give the same number; numbers
		/// written as text are not names and give 0.
		/// </summary>
		public static int GetNumericId(string magicId)
		{
			if (string.IsNullOrEmpty(magicId))
				return 0;

			foreach (MagicRegistration registration in MagicRegistry.All)
			{
				if (registration.Definition.Id == magicId)
					return (int)registration.Kind;
			}

			if (char.IsLetter(magicId[0]) && Enum.TryParse(magicId, true, out nel.MGKIND kind) && Enum.IsDefined(typeof(nel.MGKIND), kind))
				return (int)kind;
			return 0;
		}
	}
}
