/*
 * Harmony prefixes on the event listener's EvtRead and EvtCacheRead. Returning false skips the
 * game's method and uses the __result set here; returning true lets the game handle the line. The
 * loader's own commands are matched first, then mod commands from the registry.
 */
using System;
using CradleLoader.Errors;
using HarmonyLib;
using XX;
using evt;
using nel;

namespace CradleLoader.Events
{
	[HarmonyPatch(typeof(NelM2DEventListener), "EvtRead")]
	internal static class EventReadHook
	{
		private static bool Prefix(StringHolder rER, ref bool __result)
		{
			try
			{
				string cmd = rER.cmd;
				if (string.IsNullOrEmpty(cmd)) return true;
				switch (cmd.ToUpperInvariant())
				{
					case EventCommandNames.TxLoad:
						TxLoadCommand.Handle(rER as CsvReader);
						__result = true;
						return false;
					case EventCommandNames.PicLoad:
						PicLoadCommand.Handle(rER);
						__result = true;
						return false;
					case EventCommandNames.RecipeUnlock:
						RecipeUnlockCommand.Handle(rER);
						__result = true;
						return false;
					default:
						EventCommand command;
						if (!EventCommandRegistry.TryGet(cmd, out command)) return true;
						string[] args = EventLine.SplitArgs(rER);
						string where = EventLine.Where(rER);
						// NotHandled passes the line back to the game; Wait starts a wait function
						// and then consumes the line, like Success and Error.
						switch (EventCommandRegistry.Dispatch(command, args, where))
						{
							case EventCommandResult.NotHandled:
								return true;
							case EventCommandResult.Wait:
								EV.initWaitFn(new ModCommandWait(command, args, where), 0);
								break;
						}
						__result = true;
						return false;
				}
			}
			catch (Exception e)
			{
				CLAPI.Errors.Report(e, "event command hook (EvtRead)");
				// If the hook itself throws, the error is reported and the game still handles the
				// line.
				return true;
			}
		}
	}

	[HarmonyPatch(typeof(NelM2DEventListener), "EvtCacheRead")]
	internal static class EventCacheReadHook
	{
		private static bool Prefix(CsvReader rER, ref int __result)
		{
			try
			{
				string cmd = rER.cmd;
				if (string.IsNullOrEmpty(cmd)) return true;
				switch (cmd.ToUpperInvariant())
				{
					case EventCommandNames.TxLoad:
						TxLoadCommand.Handle(rER);
						__result = 1;
						return false;
					case EventCommandNames.PicLoad:
						PicLoadCommand.Handle(rER);
						__result = 1;
						return false;
					default:
						// The cache pass covers only these two names; mod commands are left to the
						// original method.
						return true;
				}
			}
			catch (Exception e)
			{
				CLAPI.Errors.Report(e, "event command hook (EvtCacheRead)");
				return true;
			}
		}
	}
}
