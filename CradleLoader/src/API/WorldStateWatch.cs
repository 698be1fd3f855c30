/*
 * Concrete GameStateWatch observers, each a singleton that registers itself with the base class
 * when constructed. Each Observe reads current game values, stores them as the new baseline even
 * when not publishing, and when publish is true sends one event per value that differs from the
 * previous baseline. Returning false marks the baseline unknown, so the next successful
 * observation only records values.
 */
using System;

namespace CradleLoader.API
{
	/// <summary>Day/night and exposed weather transitions.</summary>
	internal sealed class WorldStateWatch : GameStateWatch
	{
		internal static readonly WorldStateWatch Instance = new WorldStateWatch();

		private bool lastNight;
		private float lastNightLevel;
		private float lastDangerLevel;
		private int lastWeatherBits;

		private WorldStateWatch()
			: base("World state changed")
		{
		}

		protected override bool Observe(bool publish)
		{
			bool isNight;
			float nightLevel, dangerLevel;
			int weatherBits;
			nel.NightController night = GameBinding.Night;
			if (night == null)
			{
				// A missing NightController or a throwing read leaves the stored values untouched
				// but marks them unknown.
				return false;
			}
			try
			{
				isNight = night.isNight();
				nightLevel = night.night_level;
				dangerLevel = night.getDangerLevel();
				weatherBits = night.current_weather_bit;
			}
			catch (Exception)
			{
				return false;
			}
			// Locals keep the old values for the event arguments while the fields take the new
			// ones.
			bool lastNight = this.lastNight;
			float lastNightLevel = this.lastNightLevel;
			float lastDangerLevel = this.lastDangerLevel;
			int lastWeatherBits = this.lastWeatherBits;
			this.lastNight = isNight;
			this.lastNightLevel = nightLevel;
			this.lastDangerLevel = dangerLevel;
			this.lastWeatherBits = weatherBits;
			if (!publish)
			{
				return true;
			}

			if (isNight != lastNight)
			{
				GameCallbackChannels.DayNightChanged.Publish(() => new DayNightChangedEventArgs(isNight));
			}
			// Levels compare with Mathf.Approximately, so tiny float drift publishes nothing; the
			// event carries the old level then the new one.
			if (!UnityEngine.Mathf.Approximately(nightLevel, lastNightLevel))
			{
				GameCallbackChannels.NightLevelChanged.Publish(() =>
					new NightLevelChangedEventArgs(lastNightLevel, nightLevel));
			}
			if (!UnityEngine.Mathf.Approximately(dangerLevel, lastDangerLevel))
			{
				GameCallbackChannels.DangerLevelChanged.Publish(() =>
					new DangerLevelChangedEventArgs(lastDangerLevel, dangerLevel));
			}
			// Weather is compared as a whole bit set; several flags changing together give one
			// event with both sets.
			if (weatherBits != lastWeatherBits)
			{
				GameCallbackChannels.WeatherChanged.Publish(() =>
					new WeatherChangedEventArgs(lastWeatherBits, weatherBits));
			}
			return true;
		}
	}

    /// <summary>Locale changes.</summary>
    internal sealed class LocaleWatch : GameStateWatch
    {
	    internal static readonly LocaleWatch Instance = new LocaleWatch();

	    private string lastLocale;

	    private LocaleWatch()
		    : base("Locale changed")
	    {
	    }

	    protected override bool Observe(bool publish)
	    {
		    string locale = XX.TX.getCurrentFamily()?.key;
		    // A null or empty key marks the baseline unknown; lastLocale keeps the last key seen,
		    // which becomes previous once a key reads again.
		    if (string.IsNullOrEmpty(locale))
		    {
			    return false;
		    }
		    string previous = lastLocale;
		    lastLocale = locale;
		    if (!publish || locale == previous)
		    {
			    return true;
		    }

		    Plugin.Logger.LogMessage($"[CradleLoader] Game language changed: {previous} -> {locale}.");
		    GameCallbackChannels.LocaleChanged.Publish(() => new LocaleChangedEventArgs(previous, locale));
		    return true;
	    }
    }

	/// <summary>Exact money amounts for all known currencies.</summary>
	internal sealed class MoneyWatch : GameStateWatch
	{
		/// <summary>
		/// Every GameCurrency value is tracked in enum order, with last indexed in parallel.
		/// </summary>
		private static readonly GameCurrency[] Currencies =
			(GameCurrency[])System.Enum.GetValues(typeof(GameCurrency));

		internal static readonly MoneyWatch Instance = new MoneyWatch();

		private readonly uint[] last = new uint[Currencies.Length];

		private MoneyWatch()
			: base("Money changed")
		{
		}

		/// <summary>
		/// Never returns false, so the money baseline stays known once taken; each currency whose
		/// amount changed gets its own event.
		/// </summary>
		protected override bool Observe(bool publish)
		{
			for (int i = 0; i < Currencies.Length; i++)
			{
				GameCurrency currency = Currencies[i];
				uint amount = CLAPI.Game.Economy.GetAmount(currency);
				uint previous = last[i];
				last[i] = amount;
				if (publish && amount != previous)
				{
					GameCallbackChannels.MoneyChanged.Publish(() =>
						new MoneyChangedEventArgs(currency, previous, amount));
				}
			}
			return true;
		}
	}

	/// <summary>Volume transitions, every changed channel in one batch.</summary>
	internal sealed class VolumeWatch : GameStateWatch
	{
		internal static readonly VolumeWatch Instance = new VolumeWatch();

		/// <summary>
		/// Slots follow the order read below, master_volume, volume, voice_volume, bgm_volume;
		/// index i is cast to GameVolumeChannel, so that enum's first four values must match this
		/// order.
		/// </summary>
		private readonly int[] last = new int[4];

		private VolumeWatch()
			: base("Volume changed")
		{
		}

		protected override bool Observe(bool publish)
		{
			int[] current = { XX.SND.master_volume, XX.SND.volume, XX.SND.voice_volume, XX.SND.bgm_volume };
			for (int i = 0; i < current.Length; i++)
			{
				int value = current[i];
				int previous = last[i];
				last[i] = value;
				if (publish && value != previous)
				{
					GameVolumeChannel channel = (GameVolumeChannel)i;
					GameCallbackChannels.VolumeChanged.Publish(() =>
						new VolumeChangedEventArgs(channel, previous, value));
				}
			}
			return true;
		}
	}

	/// <summary>BGM playback-state transitions plus front-track changes.</summary>
	internal sealed class MusicWatch : GameStateWatch
	{
		internal static readonly MusicWatch Instance = new MusicWatch();

		private string lastTiming, lastCue;
		private bool lastPlaying;

		private MusicWatch()
			: base("Music changed")
		{
		}

		protected override bool Observe(bool publish)
		{
			// No current BGM player marks the baseline unknown.
			if (XX.BGM.CurPl == null)
			{
				return false;
			}
			string timing, cue;
			XX.BGM.getFrontBgm(out timing, out cue);
			bool playing = XX.BGM.isFrontPlaying();
			string lastTiming = this.lastTiming, lastCue = this.lastCue;
			bool lastPlaying = this.lastPlaying;
			this.lastTiming = timing;
			this.lastCue = cue;
			this.lastPlaying = playing;

			if (publish)
			{
				// A track change compares both cue and timing; an empty cue is reported as no
				// track.
				if (cue != lastCue || timing != lastTiming)
				{
					GameBgmTrack previous = string.IsNullOrEmpty(lastCue)
						? null
						: new GameBgmTrack(lastTiming, lastCue);
					GameBgmTrack current = string.IsNullOrEmpty(cue) ? null : new GameBgmTrack(timing, cue);
					GameCallbackChannels.BgmChanged.Publish(() => new BgmChangedEventArgs(previous, current));
				}
				if (playing != lastPlaying)
				{
					GameCallbackChannels.BgmPlaybackChanged.Publish(() => new BgmPlaybackChangedEventArgs(playing));
				}
			}
			return true;
		}
	}

	/// <summary>
	/// Changes of <see cref="nel.QuestTracker.getHeadQuest"/>.
	/// </summary>
	internal sealed class FocusedQuestWatch : GameStateWatch
	{
		internal static readonly FocusedQuestWatch Instance = new FocusedQuestWatch();

		private string lastKey;

		private FocusedQuestWatch()
			: base("Focused quest changed")
		{
		}

		protected override bool Observe(bool publish)
		{
			nel.QuestTracker quests = GameBinding.Quests;
			if (quests == null)
			{
				return false;
			}
			nel.QuestTracker.QuestProgress head;
			try
			{
				head = quests.getHeadQuest();
			}
			catch (Exception)
			{
				return false;
			}
			// Compared by quest key, so progress on the same head quest publishes nothing; a
			// change to no head quest is published with head as null.
			string key = head?.Q?.key;
			string lastKey = this.lastKey;
			this.lastKey = key;
			if (publish && key != lastKey)
			{
				GameCallbackChannels.FocusedQuestChanged.Publish(() => new FocusedQuestChangedEventArgs(head));
			}
			return true;
		}
	}

	/// <summary>Per-enhancer obtained and active transitions.</summary>
	internal sealed class EnhancerStateWatch : GameStateWatch
	{
		internal static readonly EnhancerStateWatch Instance = new EnhancerStateWatch();

		private readonly System.Collections.Generic.Dictionary<nel.ENHA.Enhancer, (bool, bool)> last
			= new System.Collections.Generic.Dictionary<nel.ENHA.Enhancer, (bool, bool)>();

		private EnhancerStateWatch()
			: base("Enhancer state changed")
		{
		}

		protected override bool Observe(bool publish)
		{
			System.Collections.Generic.List<nel.ENHA.Enhancer> all = nel.ENHA.AEh;
			// With no enhancer list or no subscribers the baselines are dropped and the watch
			// becomes unknown, so tracking restarts silently once subscribers appear.
			if (all == null || !GameCallbackChannels.EnhancerChanged.HasSubscribers)
			{
				last.Clear();
				return false;
			}
			System.Collections.Generic.List<EnhancerChangedEventArgs> changes = null;
			foreach (nel.ENHA.Enhancer enhancer in all)
			{
				if (enhancer == null)
				{
					continue;
				}
				bool obtained = CLAPI.Game.Enhancers.IsObtained(enhancer);
				// An enhancer not obtained is always recorded as inactive.
				bool active = obtained && CLAPI.Game.Enhancers.IsActive(enhancer);
				bool hadPair = last.TryGetValue(enhancer, out (bool Obtained, bool Active) previous);
				last[enhancer] = (obtained, active);
				// An enhancer seen for the first time only records its pair, even when publishing.
				if (publish && hadPair && (previous.Obtained != obtained || previous.Active != active))
				{
					(changes ?? (changes = new System.Collections.Generic.List<EnhancerChangedEventArgs>()))
						.Add(new EnhancerChangedEventArgs(enhancer, previous.Obtained, obtained, previous.Active,
							active));
				}
			}
			// Changes are published only after the whole list has been read and recorded.
			if (changes != null)
			{
				foreach (EnhancerChangedEventArgs change in changes)
				{
					GameCallbackChannels.EnhancerChanged.Publish(() => change);
				}
			}
			return true;
		}
	}
}
