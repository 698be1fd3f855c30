/*
 * The value types of the CLAPI.Game facade: which input, weather, currency, autosave, volume
 * channel and facing a call means, and what an enhancer activation came to. GameWeather and
 * GameCurrency share their numbers with the game's own enums, which the facade casts to.
 */
namespace CradleLoader.API
{
	/// <summary>A game input action, read from the game's key state.</summary>
	public enum GameInputAction
	{
		Left,
		Right,
		Up,
		Down
	}

	/// <summary>
	/// A weather state; each value has the number of the matching <c>nel.WeatherItem.WEATHER</c>.
	/// </summary>
	public enum GameWeather
	{
		/// <summary>No weather: clears the others.</summary>
		Normal = 0,
		Thunder = 1,
		Fog = 2,
		Mist = 3,
		Wind = 4,
		Plague = 5,
		Drought = 6
	}

	/// <summary>A currency; each value has the number of the matching <c>nel.CoinStorage.CTYPE</c>.</summary>
	public enum GameCurrency
	{
		Gold = 0
	}

	/// <summary>How an autosave request is made.</summary>
	public enum GameAutosaveMode
	{
		/// <summary>An ordinary autosave.</summary>
		Normal,
		/// <summary>An autosave as made at a bench.</summary>
		Bench,
		/// <summary>An autosave made even where the game would skip it.</summary>
		Force
	}

	/// <summary>What an enhancer activation query or change came to.</summary>
	public enum GameEnhancerActivationStatus
	{
		/// <summary>There is no enhancer storage (no world).</summary>
		StorageUnavailable,
		/// <summary>The enhancer has not been obtained.</summary>
		NotObtained,
		/// <summary>The enhancer is active.</summary>
		Active,
		/// <summary>The enhancer is obtained and inactive, and could be activated.</summary>
		Inactive,
		/// <summary>The game's state refuses the change now (a battle is active).</summary>
		RejectedByState,
		/// <summary>Too few free slots for its cost.</summary>
		NotEnoughSlots,
		/// <summary>The change could not be written.</summary>
		Failed
	}

	/// <summary>A volume setting, in the order the volume watch reads them.</summary>
	public enum GameVolumeChannel
	{
		Master,
		General,
		Voice,
		Bgm
	}

	/// <summary>The side an actor faces.</summary>
	public enum GameFacing
	{
		Right,
		Left
	}
}
