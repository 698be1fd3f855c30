/*
 * Start-up and per-frame step of Magic. Initialize registers the mods' custom magic and opens the
 * registry; Run starts the spell script of a custom magic the game casts and reports its throw to
 * the magic's mod. Update advances the magic clock by one frame, cancels the casts whose item
 * ended, and settles every queued wait that is due, cancelled by its caller or whose predicate
 * threw. Settling may run the awaiting script inline, and a wait it queues then is looked at on the
 * next frame. The end of the world cancels every cast.
 */
using System;
using System.Collections.Generic;
using CradleLoader.Errors;
using CradleLoader.Magic.Game;
using CradleLoader.Magic.Runtime;
using nel;

namespace CradleLoader.Magic
{
	internal static class MagicModule
	{
		private static readonly List<MagicWaiter> waiters = new List<MagicWaiter>();
		private static readonly List<MagicCast> casts = new List<MagicCast>();

		/// <summary>Frames counted by Update since start-up.</summary>
		internal static MagicClock Clock { get; } = new MagicClock();

		internal static void Initialize()
		{
			MagicRegistry.Scan();
			CLAPI.Game.Callbacks.WorldEnded += (sender, e) => casts.ForEach(cast => cast.Cancel());
			MagicRegistry.IsReady = true;
		}

		/// <summary>
		/// Runs the spell script of a cast to its end, which kills the item unless the game already
		/// ended it; the script's own throw goes to its mod, a cancelled wait ends it quietly.
		/// </summary>
		internal static async void Run(MagicRegistration registration, MagicItem item)
		{
			var cast = new MagicCast(registration.Definition, item, unchecked(XX.IN.totalframe * 397 ^ item.id), registration.Resources);
			casts.Add(cast);
			try { await registration.Script(cast); }
			catch (OperationCanceledException) when (cast.Cancellation.IsCancellationRequested) { }
			catch (Exception e) { ErrorLog.Report(e, "casting magic '" + registration.Definition.Id + "'", owner: registration.Owner); }
			finally
			{
				casts.Remove(cast);
				if (!cast.ItemEnded)
					item.killed = true;
			}
		}

		internal static void Update()
		{
			Clock.Advance(1f);
			foreach (MagicCast cast in casts.ToArray())
			{
				if (cast.ItemEnded)
					cast.Cancel();
			}
			if (waiters.Count == 0)
				return;

			MagicWaiter[] pending = waiters.ToArray();
			waiters.Clear();
			foreach (MagicWaiter waiter in pending)
			{
				if (waiter.CallerToken.IsCancellationRequested)
				{
					waiter.Cancel(waiter.CallerToken);
					continue;
				}

				bool due;
				try { due = waiter.IsDue(Clock); }
				catch (Exception e) { waiter.Fault(e); continue; }

				if (due)
					waiter.Complete();
				else
					waiters.Add(waiter);
			}
		}

		/// <summary>Queues a wait; Update settles it on the first frame it is due.</summary>
		internal static void Enqueue(MagicWaiter waiter)
		{
			waiters.Add(waiter ?? throw new ArgumentNullException(nameof(waiter)));
		}
	}
}
