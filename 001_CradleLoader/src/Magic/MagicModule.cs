/*
 * Start-up and per-frame step of Magic. Initialize opens the registry; Update advances the magic
 * clock by one frame and settles every queued wait that is due, cancelled by its caller or whose
 * predicate threw. Settling may run the awaiting script inline, and a wait it queues then is
 * looked at on the next frame.
 */
using System;
using System.Collections.Generic;
using CradleLoader.Magic.Game;
using CradleLoader.Magic.Runtime;

namespace CradleLoader.Magic
{
	internal static class MagicModule
	{
		private static readonly List<MagicWaiter> waiters = new List<MagicWaiter>();

		/// <summary>Frames counted by Update since start-up.</summary>
		internal static MagicClock Clock { get; } = new MagicClock();

		internal static void Initialize()
		{
			MagicRegistry.IsReady = true;
		}

		internal static void Update()
		{
			Clock.Advance(1f);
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
