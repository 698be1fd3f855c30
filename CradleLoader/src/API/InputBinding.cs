/*
 * Reads the game's actions from the main key state (IN.KA). Each action's value is the game's
 * counter for its button: above zero while held (the frames held so far), below zero after a
 * release, down to -1024 and below once long released. Observe, run by InputWatch after each key
 * update, compares the held state of every action with the last observation, remembers how long a
 * released action was held, and publishes ActionPressed and ActionReleased for the transitions.
 */
using System;

namespace CradleLoader.API
{
	internal static class InputBinding
	{
		private static readonly GameInputAction[] Actions =
			(GameInputAction[])Enum.GetValues(typeof(GameInputAction));

		/// <summary>Held state at the last observation, indexed by action.</summary>
		private static readonly bool[] held = new bool[Actions.Length];
		/// <summary>Frames held so far, or at the last release, indexed by action.</summary>
		private static readonly int[] heldFrames = new int[Actions.Length];
		private static readonly int[] lastHeldFrames = new int[Actions.Length];

		/// <summary>The game's counter for the action; 0 without key state or for an unknown action.</summary>
		internal static float Value(GameInputAction action)
		{
			XX.KEY key = XX.IN.KA;
			if (key == null)
			{
				return 0f;
			}
			switch (action)
			{
			case GameInputAction.Left: return key.mvLA;
			case GameInputAction.Right: return key.mvRA;
			case GameInputAction.Up: return key.mvTA;
			case GameInputAction.Down: return key.mvBA;
			default: return 0f;
			}
		}

		/// <summary>How many frames the action was held before its last observed release; 0 before any.</summary>
		internal static int LastHeldFrames(GameInputAction action)
		{
			int index = Array.IndexOf(Actions, action);
			return index < 0 ? 0 : lastHeldFrames[index];
		}

		/// <summary>
		/// Takes the held state of every action as the new baseline; with publish, a press or
		/// release since the last observation is published. False without key state.
		/// </summary>
		internal static bool Observe(bool publish)
		{
			if (XX.IN.KA == null)
			{
				return false;
			}
			for (int i = 0; i < Actions.Length; i++)
			{
				GameInputAction action = Actions[i];
				float value = Value(action);
				bool down = value > 0f;
				bool was = held[i];
				held[i] = down;
				if (down)
				{
					heldFrames[i] = (int)value;
				}
				else if (was)
				{
					lastHeldFrames[i] = heldFrames[i];
				}
				if (!publish || down == was)
				{
					continue;
				}
				if (down)
				{
					GameCallbackChannels.ActionPressed.Publish(() => new ActionPressedEventArgs(action));
				}
				else
				{
					int frames = lastHeldFrames[i];
					GameCallbackChannels.ActionReleased.Publish(() => new ActionReleasedEventArgs(action, frames));
				}
			}
			return true;
		}
	}
}
