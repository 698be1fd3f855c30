/*
 * Tracks player, enemy, map, world and sound state and publishes each change through
 * GameCallbackChannels. ActorStateWatch takes a player's or enemy's state and liveness at the
 * outermost Enter and compares them at the matching Exit. GameStateWatch does the same for global
 * watches, observing again while subscribers keep changing things, and publishes nothing while a
 * rebuild is open. GameMapLifecycle tracks the current map and clears GameSessionRuntime's
 * player-map-ready marker on each change, so PumpLate announces the new map once it and the player
 * settle. GameAudioRuntime holds the sound players it starts; Collect, run from Play and each
 * Pump, replays looping ones and disposes finished ones, and WorldEnding releases them all.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace CradleLoader.API
{
	/// <summary>
	/// Observes actor state and liveness across an enter/exit bracket.
	/// Changes are compared only at the outermost enter/exit pair.
	/// </summary>
	internal static class ActorStateWatch
	{
		/// <summary>
		/// Snapshot taken at the outermost Enter; Depth counts Enter calls still open, and State
		/// holds the game's state enum as an int so players and enemies share one type.
		/// </summary>
		private sealed class Bracket
		{
			internal int Depth;
			internal int State;
			internal bool Alive;
		}

		/// <summary>
		/// Compares actors by identity and hashes with the runtime identity hash, so an actor
		/// type's own Equals or GetHashCode cannot merge two actors in the dictionary.
		/// </summary>
		private sealed class ReferenceComparer : IEqualityComparer<m2d.M2Attackable>
		{
			/// <inheritdoc />
			public bool Equals(m2d.M2Attackable x, m2d.M2Attackable y)
			{
				return ReferenceEquals(x, y);
			}

			/// <inheritdoc />
			public int GetHashCode(m2d.M2Attackable obj)
			{
				return RuntimeHelpers.GetHashCode(obj);
			}
		}

		private static readonly Dictionary<m2d.M2Attackable, Bracket> open
			= new Dictionary<m2d.M2Attackable, Bracket>(new ReferenceComparer());

		/// <summary>
		/// Opens or deepens a bracket for a player or enemy and ignores every other object. A
		/// snapshot is stored only when some actor channel has subscribers and the state can be
		/// read; otherwise no bracket exists and the matching Exit does nothing.
		/// </summary>
		internal static void Enter(object instance)
		{
			if (!(instance is m2d.M2Attackable actor) ||
				!(actor is nel.PR) && !(actor is nel.NelEnemy))
			{
				return;
			}
			// Nested entry keeps the outermost snapshot and only counts depth, so just the net
			// change across the whole bracket is compared.
			if (open.TryGetValue(actor, out Bracket existing))
			{
				existing.Depth++;
				return;
			}
			if (!HasSubscribers || !TryRead(actor, out int state, out bool alive))
			{
				return;
			}
			open.Add(actor, new Bracket { Depth = 1, State = state, Alive = alive });
		}

		/// <summary>
		/// Only when Depth reaches zero is the entry removed and the new state compared. Example:
		/// Enter, Enter, Exit, Exit moves Depth 1, 2, 1, 0 and publishes once, on the last call.
		/// </summary>
		internal static void Exit(object instance)
		{
			if (!(instance is m2d.M2Attackable actor) ||
				!open.TryGetValue(actor, out Bracket before) || --before.Depth > 0)
			{
				return;
			}
			// Removed before reading and publishing, so a subscriber that enters the same actor
			// again starts a fresh bracket instead of deepening this one.
			open.Remove(actor);
			// During a rebuild the bracket still closes but nothing is published; a failed read
			// drops it the same way.
			if (GameStateWatch.Rebuilding || !TryRead(actor, out int state, out bool alive))
			{
				return;
			}
			// Exceptions from publishing are reported rather than thrown back to the caller of
			// Exit.
			try
			{
				if (actor is nel.PR player)
				{
					PublishPlayer(player, before, state, alive);
				}
				else if (actor is nel.NelEnemy enemy)
				{
					PublishEnemy(enemy, before, state, alive);
				}
			}
			catch (Exception exception)
			{
				CLAPI.Errors.Report(exception, "Actor state changed");
			}
		}

		/// <summary>
		/// Checked only when a new bracket would open, so a subscriber added mid-bracket does not
		/// receive that bracket's change.
		/// </summary>
		private static bool HasSubscribers =>
			GameCallbackChannels.PlayerStateChanged.HasSubscribers ||
			GameCallbackChannels.PlayerDied.HasSubscribers ||
			GameCallbackChannels.PlayerRevived.HasSubscribers ||
			GameCallbackChannels.EnemyStateChanged.HasSubscribers ||
			GameCallbackChannels.EnemyDied.HasSubscribers;

		private static void PublishPlayer(nel.PR player, Bracket before, int state, bool alive)
		{
			if (state != before.State)
			{
				nel.PR.STATE previous = (nel.PR.STATE)before.State;
				nel.PR.STATE current = (nel.PR.STATE)state;
				GameCallbackChannels.PlayerStateChanged.Publish(() =>
					new PlayerStateChangedEventArgs(player, previous, current));
			}
			// Any liveness flip is published for the player: alive after dead is a revive, dead
			// after alive is a death.
			if (alive != before.Alive)
			{
				(alive ? GameCallbackChannels.PlayerRevived : GameCallbackChannels.PlayerDied).Publish(() =>
					new PlayerEventArgs(player));
			}
		}

		private static void PublishEnemy(nel.NelEnemy enemy, Bracket before, int state, bool alive)
		{
			if (state != before.State)
			{
				nel.NelEnemy.STATE previous = (nel.NelEnemy.STATE)before.State;
				nel.NelEnemy.STATE current = (nel.NelEnemy.STATE)state;
				GameCallbackChannels.EnemyStateChanged.Publish(() =>
					new EnemyStateChangedEventArgs(enemy, previous, current));
			}
			// Enemies publish only the alive-to-dead direction; an enemy coming back alive
			// produces no event.
			if (before.Alive && !alive)
			{
				GameCallbackChannels.EnemyDied.Publish(() => new EnemyDiedEventArgs(enemy));
			}
		}

		/// <summary>
		/// On any exception both outputs are zeroed and false is returned so callers skip the
		/// actor; an actor that is neither player nor enemy reads state 0.
		/// </summary>
		private static bool TryRead(m2d.M2Attackable actor, out int state, out bool alive)
		{
			try
			{
				state = actor is nel.PR player
					? (int)player.state
					: actor is nel.NelEnemy enemy ? (int)enemy.state : 0;
				alive = actor.is_alive;
				return true;
			}
			catch (Exception)
			{
				state = 0;
				alive = false;
				return false;
			}
		}
	}

	/// <summary>
	/// Owns sound players started by the loader, replays looping ones and releases finished ones.
	/// </summary>
	internal static class GameAudioRuntime
	{
		/// <summary>
		/// Play refuses new sounds once this many are held, after first collecting finished ones.
		/// </summary>
		private const int MaxConcurrentSounds = 32;
		/// <summary>
		/// A player started or replayed within this many frames is not checked, giving playback
		/// time to begin.
		/// </summary>
		private const int CollectGraceFrames = 10;

		/// <summary>
		/// BornFrame is the frame of the last play or replay and drives the grace period in
		/// Collect.
		/// </summary>
		private readonly struct LivePlayer
		{
			internal LivePlayer(XX.SndPlayer player, string cue, bool loop, int bornFrame)
			{
				Player = player;
				Cue = cue;
				Loop = loop;
				BornFrame = bornFrame;
			}

			internal XX.SndPlayer Player { get; }

			internal string Cue { get; }

			internal bool Loop { get; }

			internal int BornFrame { get; }
		}

		private static readonly List<LivePlayer> live = new List<LivePlayer>(8);
		/// <summary>
		/// Gives each player a unique name; it advances on every attempt past the limit check, even
		/// when playback then fails.
		/// </summary>
		private static long nextPlayerId = 1;

		/// <summary>
		/// Returns null at the limit or when play fails; a failed player is disposed and never
		/// tracked or announced.
		/// </summary>
		internal static XX.SndPlayer Play(string cue, bool loop)
		{
			Collect();
			if (live.Count >= MaxConcurrentSounds)
			{
				Plugin.Logger.LogWarning(
					$"[CradleLoader] Reached the concurrent sound limit of {MaxConcurrentSounds}; ignoring: {cue}.");
				return null;
			}

			string name = $"cl_snd_{nextPlayerId++}";
			XX.SndPlayer player = new XX.SndPlayer(name, XX.SndPlayer.SNDTYPE.SE);
			if (!player.play(cue, loop))
			{
				player.Dispose();
				return null;
			}

			live.Add(new LivePlayer(player, cue, loop, UnityEngine.Time.frameCount));
			GameCallbackChannels.SoundPlayed.Publish(() => new SoundPlayedEventArgs(cue, player));
			return player;
		}

		internal static void Pump()
		{
			Collect();
		}

		/// <summary>
		/// Only players tracked here are touched; an unknown or already released player returns
		/// false. Dispose runs even when Stop throws, and that exception still reaches the caller.
		/// </summary>
		internal static bool Stop(XX.SndPlayer player)
		{
			int index = live.FindIndex(entry => ReferenceEquals(entry.Player, player));
			if (index < 0)
			{
				return false;
			}

			live.RemoveAt(index);
			try { player.Stop(); }
			finally { player.Dispose(); }
			return true;
		}

		/// <summary>
		/// Walks backwards so RemoveAt keeps the remaining indices valid; each entry is removed
		/// before stopping, so one failure is reported and the rest are still released.
		/// </summary>
		internal static void ReleaseAll()
		{
			for (int i = live.Count - 1; i >= 0; i--)
			{
				XX.SndPlayer player = live[i].Player;
				live.RemoveAt(i);
				try
				{
					player.Stop();
					player.Dispose();
				}
				catch (Exception exception)
				{
					CLAPI.Errors.Report(exception, "Releasing a sound player");
				}
			}
		}

		/// <summary>
		/// Walks backwards for the same reason as ReleaseAll. Example: an entry born at frame 100
		/// is skipped until frame 110. A player not sounding, or whose status check throws, is
		/// replayed if looping, else removed and disposed.
		/// </summary>
		private static void Collect()
		{
			if (live.Count == 0)
			{
				return;
			}
			int frame = UnityEngine.Time.frameCount;
			for (int i = live.Count - 1; i >= 0; i--)
			{
				LivePlayer entry = live[i];
				if (frame - entry.BornFrame < CollectGraceFrames)
				{
					continue;
				}
				bool sounding;
				try { sounding = IsSounding(entry.Player); }
				catch (Exception) { sounding = false; }
				if (sounding)
				{
					continue;
				}
				// A looping entry that replays keeps its slot with BornFrame reset to now, getting
				// a fresh grace period; a failed replay falls through and is released.
				if (entry.Loop && Replay(entry))
				{
					live[i] = new LivePlayer(entry.Player, entry.Cue, true, frame);
					continue;
				}
				live.RemoveAt(i);
				try { entry.Player.Dispose(); }
				catch (Exception exception)
				{
					CLAPI.Errors.Report(exception, "Releasing a finished sound player");
				}
			}
		}

		/// <summary>
		/// A missing native player counts as silent; Prep counts as sounding as well as Playing.
		/// </summary>
		private static bool IsSounding(XX.SndPlayer player)
		{
			CriWare.CriAtomExPlayer instance = player.getPlayerInstance();
			if (instance == null)
			{
				return false;
			}
			CriWare.CriAtomExPlayer.Status status = instance.GetStatus();
			return status == CriWare.CriAtomExPlayer.Status.Playing ||
				status == CriWare.CriAtomExPlayer.Status.Prep;
		}

		private static bool Replay(LivePlayer entry)
		{
			try { return entry.Player.play(entry.Cue, true); }
			catch (Exception exception)
			{
				CLAPI.Errors.Report(exception, "Replaying a looping sound");
				return false;
			}
		}
	}

	/// <summary>
	/// Detects current-map transitions and broadcasts <see cref="GameCallbackChannels.MapChanged"/>.
	/// </summary>
	internal static class GameMapLifecycle
	{
		/// <summary>
		/// Last map reported as current; SetCurrent compares against it so each transition is
		/// announced once.
		/// </summary>
		private static m2d.Map2d current;

		internal static event Action<m2d.Map2d, m2d.Map2d> CurrentMapChanged;

		/// <summary>
		/// A map is current only when its own M2D points back to it as curMap; a null map or null
		/// M2D gives false.
		/// </summary>
		internal static bool IsCurrent(m2d.Map2d map)
		{
			return map != null && map.M2D?.curMap == map;
		}

		/// <summary>
		/// Maps opened in the background are ignored; only one already current becomes the tracked
		/// map.
		/// </summary>
		internal static void Opened(m2d.Map2d map)
		{
			if (IsCurrent(map))
			{
				SetCurrent(map);
			}
		}

		/// <summary>
		/// MapClosed is always published and staged battles are told next; the tracked map is
		/// cleared only when it was current before closing and no longer is.
		/// </summary>
		internal static void Closed(m2d.Map2d map, bool wasCurrent)
		{
			GameCallbackChannels.MapClosed.Publish(() => new MapEventArgs(map));
			StagedBattleRuntime.MapClosed(map);
			if (wasCurrent && !IsCurrent(map))
			{
				SetCurrent(null);
			}
		}

		internal static void ActionInitialized(m2d.Map2d map)
		{
			GameCallbackChannels.MapActionInitialized.Publish(() => new MapEventArgs(map));
		}

		internal static void ActionClosed(m2d.Map2d map)
		{
			GameCallbackChannels.MapActionClosed.Publish(() => new MapEventArgs(map));
		}

		/// <summary>
		/// Clears the player-map-ready marker before notifying, so PumpLate announces
		/// PlayerMapReady again for the new map; internal hooks run before the public MapChanged
		/// channel.
		/// </summary>
		private static void SetCurrent(m2d.Map2d next)
		{
			m2d.Map2d previous = current;
			if (previous == next)
			{
				return;
			}

			current = next;
			GameSessionRuntime.ResetPlayerMapReady();
			NotifyCurrentMapChanged(previous, next);
			GameCallbackChannels.MapChanged.Publish(() => new MapChangedEventArgs(previous, next));
		}

		/// <summary>
		/// Each handler is invoked separately so a throwing one is reported and the rest still run.
		/// </summary>
		private static void NotifyCurrentMapChanged(m2d.Map2d previous, m2d.Map2d next)
		{
			Action<m2d.Map2d, m2d.Map2d> callback = CurrentMapChanged;
			if (callback == null)
			{
				return;
			}
			foreach (Delegate routed in callback.GetInvocationList())
			{
				try
				{
					((Action<m2d.Map2d, m2d.Map2d>)routed)(previous, next);
				}
				catch (Exception exception)
				{
					CLAPI.Errors.Report(exception, "CurrentMapChanged hook");
				}
			}
		}
	}

	/// <summary>Tracks asset readiness, frame pumping, and world lifetime.</summary>
	internal static class GameSessionRuntime
	{
		private static readonly List<Action> pendingReady = new List<Action>(4);
		private static bool readyAnnounced;
		private static bool worldActive;
		private static m2d.Map2d readyMap;

		internal static bool IsReady
		{
			get
			{
				// Assets count as ready only when MTRX.loaded equals 7; an exception while probing
				// counts as not ready.
				try { return XX.MTRX.loaded == 7; }
				catch (Exception exception)
				{
					Plugin.Logger.LogWarning(
						"[CradleLoader] Exception while probing asset readiness; treating it as not ready: "
						+ $"{exception.Message}");
					return false;
				}
			}
		}

		internal static bool IsWorldActive => worldActive;

		/// <summary>
		/// Runs at once only when ready and nothing is queued, so a new action never jumps ahead of
		/// earlier queued ones.
		/// </summary>
		internal static void WhenReady(Action action)
		{
			if (IsReady && pendingReady.Count == 0)
			{
				action.Invoke();
				return;
			}
			pendingReady.Add(action);
		}

		/// <summary>
		/// Announces readiness once; draining is handed to CallbackRuntime's queue instead of run
		/// inline.
		/// </summary>
		internal static void OnAssetsReady()
		{
			if (readyAnnounced)
			{
				return;
			}
			readyAnnounced = true;
			Plugin.Logger.LogMessage(
				$"[CradleLoader] Game assets became ready at frame {UnityEngine.Time.frameCount}.");
			CradleLoader.Infra.CallbackRuntime.Enqueue(DrainReady);
		}

		internal static void Pump()
		{
			GameAudioRuntime.Pump();
			CradleLoader.Infra.CallbackRuntime.Drain();
		}

		/// <summary>
		/// Callbacks are drained first; world work runs only while a world is active.
		/// </summary>
		internal static void PumpLate()
		{
			CradleLoader.Infra.CallbackRuntime.Drain();
			if (!worldActive)
			{
				return;
			}
			WeatherOverrideRuntime.Pump();
			nel.NelM2DBase game = GameBinding.NelM2D;
			m2d.Map2d map = game?.curMap;
			// The player's map is ready only when no transfer is stopping the game, the map is
			// prepared and needs no init or re-entry, and the bound player is not destructed and
			// stands on that map.
			bool mapReady = map != null
				&& !game.transferring_game_stopping
				&& map.point_prepared
				&& !map.need_init_action
				&& !map.need_reentry_flag
				&& GameBinding.Player is nel.PR player
				&& !player.destructed
				&& player.Mp == map;
			// PlayerMapReady fires once per map: readyMap holds the last announced map until
			// ResetPlayerMapReady clears it on a map change or world end.
			if (mapReady && !ReferenceEquals(readyMap, map))
			{
				readyMap = map;
				GameCallbackChannels.PlayerMapReady.Publish(() => new MapEventArgs(map));
			}
			// The second argument rechecks curMap and transfer state after PlayerMapReady
			// subscribers ran, since they may have changed either.
			TemporaryWorldRuntime.Pump(
				game,
				mapReady && ReferenceEquals(game.curMap, map) && !game.transferring_game_stopping);
		}

		internal static void ResetPlayerMapReady()
		{
			readyMap = null;
		}

		internal static void WorldStarted(bool fromSave)
		{
			// Set before notifying so subscribers already see IsWorldActive as true.
			worldActive = true;
			TemporaryWorldRuntime.WorldStarted(fromSave);
			Plugin.Logger.LogMessage($"[CradleLoader] World started ({(fromSave ? "from save" : "new game")}).");
			GameCallbackChannels.WorldStarted.Publish(() => new WorldStartedEventArgs(fromSave));
		}

		/// <summary>
		/// Runs once per active world; later calls do nothing until WorldStarted. WorldEnded is
		/// published before temporary state, battles, weather overrides and sounds are torn down.
		/// </summary>
		internal static void WorldEnding()
		{
			if (!worldActive)
			{
				return;
			}
			worldActive = false;
			GameCallbackChannels.WorldEnded.Publish(() => new WorldEndedEventArgs());
			ResetPlayerMapReady();
			TemporaryWorldRuntime.End();
			StagedBattleRuntime.End();
			CLAPI.Errors.Guard(WeatherOverrideRuntime.EndWorld, "releasing weather overrides at world end");
			GameAudioRuntime.ReleaseAll();
		}

		/// <summary>
		/// Copies and clears the queue first so an action calling WhenReady cannot change the list
		/// being walked; each failure is reported and the rest still run.
		/// </summary>
		private static void DrainReady()
		{
			if (pendingReady.Count == 0)
			{
				return;
			}
			List<Action> ready = new List<Action>(pendingReady);
			pendingReady.Clear();
			foreach (Action action in ready)
			{
				try
				{
					action.Invoke();
				}
				catch (Exception exception)
				{
					CLAPI.Errors.Report(exception, "WhenReady callback");
				}
			}
		}
	}

	/// <summary>
	/// Detects high-level NelM2D state changes without requiring callers to subscribe to low-level entry points.
	/// Nested transitions are resolved when the outermost method exits.
	/// </summary>
	internal abstract class GameStateWatch
	{
		/// <summary>
		/// Bound on Observe cycles per Run when subscribers keep changing state.
		/// </summary>
		private const int MaxReruns = 8;
		private static readonly List<GameStateWatch> All = new List<GameStateWatch>();
		/// <summary>
		/// Nesting count of BeginRebuild; while above zero, Exit observes without publishing.
		/// </summary>
		private static int rebuildDepth;

		private readonly string context;
		private int depth;
		/// <summary>
		/// Whether the last Observe produced a baseline; publishing needs one, so the first
		/// successful observation only records values.
		/// </summary>
		private bool known;
		/// <summary>
		/// Guards against reentry: a Run started by a subscriber during Observe only sets rerun,
		/// and the running loop observes again.
		/// </summary>
		private bool observing;
		private bool rerun;

		protected GameStateWatch(string context)
		{
			this.context = context;
			All.Add(this);
		}

		internal static bool Rebuilding => rebuildDepth > 0;

		protected abstract bool Observe(bool publish);

		/// <summary>
		/// A baseline is taken only on the outermost Enter and only when none is known; otherwise
		/// the stored values carry over between brackets.
		/// </summary>
		internal void Enter()
		{
			if (depth++ == 0 && !known)
			{
				Run(publish: false);
			}
		}

		/// <summary>
		/// An unmatched Exit is ignored; the outermost one observes and publishes unless a rebuild
		/// is open.
		/// </summary>
		internal void Exit()
		{
			if (depth == 0 || --depth > 0)
			{
				return;
			}
			Run(publish: rebuildDepth == 0);
		}

		private void Run(bool publish)
		{
			if (observing)
			{
				rerun = true;
				return;
			}
			observing = true;
			try
			{
				// A callback can synchronously change NelM2D; observe the final settled state instead
				// of publishing every intermediate value. The bound prevents an unstable subscriber
				// from making an accepted game transition fail.
				for (int cycle = 0; ; cycle++)
				{
					rerun = false;
					// Publishes only against a known baseline; the result becomes the new known,
					// so a failed read drops the baseline.
					known = Observe(publish && known);
					// Example: a subscriber that changes state on every event causes at most 8
					// Observe calls; a change made by the last of them waits for the next Exit.
					if (!rerun || !publish || cycle + 1 >= MaxReruns)
					{
						break;
					}
				}
			}
			catch (Exception exception)
			{
				CLAPI.Errors.Report(exception, context);
			}
			finally
			{
				// Reset in finally so a throwing Observe cannot leave the watch refusing every
				// later run.
				observing = false;
				rerun = false;
			}
		}

		internal static void BeginRebuild()
		{
			rebuildDepth++;
		}

		/// <summary>
		/// An unbalanced call is ignored. When the outermost rebuild ends, every watch outside an
		/// Enter/Exit bracket re-takes its baseline silently; watches inside a bracket are left to
		/// their own Exit.
		/// </summary>
		internal static void EndRebuild()
		{
			if (rebuildDepth == 0 || --rebuildDepth > 0)
			{
				return;
			}
			foreach (GameStateWatch watch in All)
			{
				if (watch.depth == 0)
				{
					watch.Run(publish: false);
				}
			}
		}
	}
}
