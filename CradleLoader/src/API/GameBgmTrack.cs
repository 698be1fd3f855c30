/*
 * A background-music track as the game's BGM controller names it: a timing sheet and a cue.
 */
namespace CradleLoader.API
{
	/// <summary>A loaded background-music cue with its timing.</summary>
	public sealed class GameBgmTrack
	{
		public GameBgmTrack(string timing, string cue)
		{
			Timing = timing;
			Cue = cue;
		}

		/// <summary>The timing sheet the cue was loaded with.</summary>
		public string Timing { get; }

		/// <summary>The cue.</summary>
		public string Cue { get; }
	}
}
