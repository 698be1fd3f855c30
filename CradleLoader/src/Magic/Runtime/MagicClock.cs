/*
 * The kinds of scripted wait a MagicWaiter can hold, and the frame count they are measured
 * against.
 */
namespace CradleLoader.Magic.Runtime
{
	internal enum MagicWaitKind
	{
		/// <summary>Due on the next Update.</summary>
		NextTick,
		/// <summary>Due once the clock reaches the waiter's target frame count.</summary>
		Frames,
		/// <summary>Due once the waiter's predicate returns true.</summary>
		Predicate,
	}

	internal sealed class MagicClock
	{
		/// <summary>Frames advanced since start-up.</summary>
		internal float ElapsedFrames { get; private set; }

		internal void Advance(float frames)
		{
			ElapsedFrames += frames;
		}
	}
}
