/*
 * Holds one pending scripted wait and the task its caller awaits. Something polls IsDue with a
 * clock and then settles the task once through Complete, Cancel or Fault.
 */
using System.Threading.Tasks;

namespace CradleLoader.Magic.Runtime
{
	internal sealed class MagicWaiter
	{
		/// <summary>
		/// With TaskCreationOptions.None, the awaiting script's continuation may run inline on the
		/// thread that completes this source.
		/// </summary>
		private readonly TaskCompletionSource<bool> source =
			new TaskCompletionSource<bool>(TaskCreationOptions.None);

		internal MagicWaiter(
			MagicWaitKind kind,
			float targetFrames,
			System.Func<bool> predicate,
			System.Threading.CancellationToken callerToken)
		{
			this.Kind = kind;
			this.TargetFrames = targetFrames;
			this.Predicate = predicate;
			this.CallerToken = callerToken;
		}

		internal MagicWaitKind Kind { get; }
		internal float TargetFrames { get; }
		internal System.Func<bool> Predicate { get; }
		internal System.Threading.CancellationToken CallerToken { get; }
		internal ValueTask Task { get { return new ValueTask(this.source.Task); } }

		internal bool IsDue(MagicClock clock)
		{
			switch (this.Kind)
			{
				case MagicWaitKind.NextTick:
					return true;

				case MagicWaitKind.Frames:
					// TargetFrames is compared with the clock's elapsed total, so it is an
					// absolute frame count rather than a delay.
					return clock.ElapsedFrames >= this.TargetFrames;

				case MagicWaitKind.Predicate:
					// A null predicate counts as already satisfied.
					return this.Predicate == null || this.Predicate();
			}

			return true;
		}

		internal void Complete()
		{
			// Only the first Complete, Cancel or Fault takes effect; the Try methods make later
			// calls do nothing.
			source.TrySetResult(true);
		}

		internal void Cancel(System.Threading.CancellationToken token)
		{
			source.TrySetCanceled(token);
		}

		internal void Fault(System.Exception exception)
		{
			source.TrySetException(exception);
		}
	}
}
