/*
 * The arguments of the CLAPI.Game.Callbacks events. Each is built by its publisher (a patch, a
 * state watch or a runtime) with the values it observed, and read by subscribers; the values are
 * fixed at construction.
 */
using System;
using evt;
using m2d;
using nel;
using nel.gm;

namespace CradleLoader.API
{
	/// <summary>A world was loaded and entered.</summary>
	public sealed class WorldStartedEventArgs : EventArgs
	{
		internal WorldStartedEventArgs(bool fromSave)
		{
			FromSave = fromSave;
		}

		/// <summary>True when the world came from a save, false for a new game.</summary>
		public bool FromSave { get; }
	}

	/// <summary>The active world is closing.</summary>
	public sealed class WorldEndedEventArgs : EventArgs
	{
		internal WorldEndedEventArgs() { }
	}

	/// <summary>Save data could not be read.</summary>
	public sealed class SaveFailedEventArgs : EventArgs
	{
		internal SaveFailedEventArgs(int slot, string reason)
		{
			Slot = slot;
			Reason = reason;
		}

		/// <summary>File index, or -1 without a file.</summary>
		public int Slot { get; }

		/// <summary>The game's failure announcement, or null.</summary>
		public string Reason { get; }
	}

	/// <summary>A save file was written.</summary>
	public sealed class SaveWrittenEventArgs : EventArgs
	{
		internal SaveWrittenEventArgs(int slot, bool succeeded)
		{
			Slot = slot;
			Succeeded = succeeded;
		}

		/// <summary>File index, or -1 without a file.</summary>
		public int Slot { get; }

		/// <summary>Whether the write succeeded.</summary>
		public bool Succeeded { get; }
	}

	/// <summary>An autosave request completed.</summary>
	public sealed class AutosaveCompletedEventArgs : EventArgs
	{
		internal AutosaveCompletedEventArgs(bool succeeded)
		{
			Succeeded = succeeded;
		}

		/// <summary>Whether the autosave succeeded.</summary>
		public bool Succeeded { get; }
	}

	/// <summary>The game's language family changed.</summary>
	public sealed class LocaleChangedEventArgs : EventArgs
	{
		internal LocaleChangedEventArgs(string previous, string locale)
		{
			Previous = previous;
			Current = locale;
		}

		/// <summary>Previous family key, or null.</summary>
		public string Previous { get; }

		/// <summary>New family key.</summary>
		public string Current { get; }
	}

	/// <summary>A game input action went down.</summary>
	public sealed class ActionPressedEventArgs : EventArgs
	{
		internal ActionPressedEventArgs(GameInputAction action)
		{
			Action = action;
		}

		/// <summary>The action.</summary>
		public GameInputAction Action { get; }
	}

	/// <summary>A game input action was released.</summary>
	public sealed class ActionReleasedEventArgs : EventArgs
	{
		internal ActionReleasedEventArgs(GameInputAction action, int heldFrames)
		{
			Action = action;
			HeldFrames = heldFrames;
		}

		/// <summary>The action.</summary>
		public GameInputAction Action { get; }

		/// <summary>Frames it was held before the release.</summary>
		public int HeldFrames { get; }
	}

	/// <summary>The current map changed.</summary>
	public sealed class MapChangedEventArgs : EventArgs
	{
		internal MapChangedEventArgs(Map2d previous, Map2d next)
		{
			Previous = previous;
			Current = next;
		}

		/// <summary>Previous current map, or null.</summary>
		public Map2d Previous { get; }

		/// <summary>New current map, or null.</summary>
		public Map2d Current { get; }
	}

	/// <summary>A map lifecycle step.</summary>
	public sealed class MapEventArgs : EventArgs
	{
		internal MapEventArgs(Map2d map)
		{
			Map = map;
		}

		/// <summary>The map.</summary>
		public Map2d Map { get; }
	}

	/// <summary>Day turned to night or back.</summary>
	public sealed class DayNightChangedEventArgs : EventArgs
	{
		internal DayNightChangedEventArgs(bool isNight)
		{
			IsNight = isNight;
		}

		/// <summary>True at night.</summary>
		public bool IsNight { get; }
	}

	/// <summary>The night level changed.</summary>
	public sealed class NightLevelChangedEventArgs : EventArgs
	{
		internal NightLevelChangedEventArgs(float previous, float current)
		{
			Previous = previous;
			Current = current;
		}

		/// <summary>Previous level.</summary>
		public float Previous { get; }

		/// <summary>New level.</summary>
		public float Current { get; }
	}

	/// <summary>The night danger level changed.</summary>
	public sealed class DangerLevelChangedEventArgs : EventArgs
	{
		internal DangerLevelChangedEventArgs(float previous, float current)
		{
			Previous = previous;
			Current = current;
		}

		/// <summary>Previous level.</summary>
		public float Previous { get; }

		/// <summary>New level.</summary>
		public float Current { get; }
	}

	/// <summary>The effective weather changed.</summary>
	public sealed class WeatherChangedEventArgs : EventArgs
	{
		internal WeatherChangedEventArgs(int previousBits, int currentBits)
		{
			PreviousBits = previousBits;
			CurrentBits = currentBits;
		}

		/// <summary>Previous weather bit set.</summary>
		public int PreviousBits { get; }

		/// <summary>New weather bit set.</summary>
		public int CurrentBits { get; }
	}

	/// <summary>A story event opened or closed.</summary>
	public sealed class StoryEventArgs : EventArgs
	{
		internal StoryEventArgs(EvReader reader)
		{
			Reader = reader;
		}

		/// <summary>The event's reader.</summary>
		public EvReader Reader { get; }
	}

	/// <summary>The game menu opened or closed.</summary>
	public sealed class GameMenuEventArgs : EventArgs
	{
		internal GameMenuEventArgs(UiGameMenu menu)
		{
			Menu = menu;
		}

		/// <summary>The menu.</summary>
		public UiGameMenu Menu { get; }
	}

	/// <summary>Items were delivered to the player.</summary>
	public sealed class ItemObtainedEventArgs : EventArgs
	{
		internal ItemObtainedEventArgs(NelItem item, int count, int grade)
		{
			Item = item;
			Count = count;
			Grade = grade;
		}

		/// <summary>The item.</summary>
		public NelItem Item { get; }

		/// <summary>Count delivered.</summary>
		public int Count { get; }

		/// <summary>Grade.</summary>
		public int Grade { get; }
	}

	/// <summary>A drop was placed on the map.</summary>
	public sealed class DropCreatedEventArgs : EventArgs
	{
		internal DropCreatedEventArgs(NelItemManager.NelItemDrop drop, NelItem item, int count, int grade, UnityEngine.Vector2 position)
		{
			Drop = drop;
			Item = item;
			Count = count;
			Grade = grade;
			Position = position;
		}

		/// <summary>The drop.</summary>
		public NelItemManager.NelItemDrop Drop { get; }

		/// <summary>The item.</summary>
		public NelItem Item { get; }

		/// <summary>Count.</summary>
		public int Count { get; }

		/// <summary>Grade.</summary>
		public int Grade { get; }

		/// <summary>Map position.</summary>
		public UnityEngine.Vector2 Position { get; }
	}

	/// <summary>Items were added to or removed from a storage.</summary>
	public sealed class InventoryChangedEventArgs : EventArgs
	{
		internal InventoryChangedEventArgs(ItemStorage storage, NelItem item, int count, int grade)
		{
			Storage = storage;
			Item = item;
			Count = count;
			Grade = grade;
		}

		/// <summary>The storage.</summary>
		public ItemStorage Storage { get; }

		/// <summary>The item.</summary>
		public NelItem Item { get; }

		/// <summary>Count added or removed.</summary>
		public int Count { get; }

		/// <summary>Grade.</summary>
		public int Grade { get; }
	}

	/// <summary>A storage transferred its items to another.</summary>
	public sealed class ItemsTransferredEventArgs : EventArgs
	{
		internal ItemsTransferredEventArgs(ItemStorage source, ItemStorage destination)
		{
			Source = source;
			Destination = destination;
		}

		/// <summary>Storage the items left.</summary>
		public ItemStorage Source { get; }

		/// <summary>Storage the items went to.</summary>
		public ItemStorage Destination { get; }
	}

	/// <summary>A storage was cleared.</summary>
	public sealed class StorageClearedEventArgs : EventArgs
	{
		internal StorageClearedEventArgs(ItemStorage storage, int rowMax)
		{
			Storage = storage;
			RowMax = rowMax;
		}

		/// <summary>The storage.</summary>
		public ItemStorage Storage { get; }

		/// <summary>Its row count after clearing.</summary>
		public int RowMax { get; }
	}

	/// <summary>An item was used.</summary>
	public sealed class ItemUsedEventArgs : EventArgs
	{
		internal ItemUsedEventArgs(NelItem item, int grade, int result)
		{
			Item = item;
			Grade = grade;
			Result = result;
		}

		/// <summary>The item.</summary>
		public NelItem Item { get; }

		/// <summary>Grade.</summary>
		public int Grade { get; }

		/// <summary>Count consumed, as the game returned it.</summary>
		public int Result { get; }
	}

	/// <summary>A currency amount changed.</summary>
	public sealed class MoneyChangedEventArgs : EventArgs
	{
		internal MoneyChangedEventArgs(GameCurrency currency, uint previous, uint current)
		{
			Currency = currency;
			Previous = previous;
			Current = current;
		}

		/// <summary>The currency.</summary>
		public GameCurrency Currency { get; }

		/// <summary>Previous amount.</summary>
		public uint Previous { get; }

		/// <summary>New amount.</summary>
		public uint Current { get; }
	}

	/// <summary>A quest started, advanced or completed.</summary>
	public sealed class QuestChangedEventArgs : EventArgs
	{
		internal QuestChangedEventArgs(string key, QuestTracker.QuestProgress progress, int previousPhase, int phase)
		{
			Key = key;
			Progress = progress;
			PreviousPhase = previousPhase;
			Phase = phase;
		}

		/// <summary>Quest key.</summary>
		public string Key { get; }

		/// <summary>Live progress.</summary>
		public QuestTracker.QuestProgress Progress { get; }

		/// <summary>Previous phase, -1 for a start.</summary>
		public int PreviousPhase { get; }

		/// <summary>New phase.</summary>
		public int Phase { get; }
	}

	/// <summary>A quest was removed.</summary>
	public sealed class QuestRemovedEventArgs : EventArgs
	{
		internal QuestRemovedEventArgs(string key, QuestTracker.QuestProgress progress)
		{
			Key = key;
			Progress = progress;
		}

		/// <summary>Quest key.</summary>
		public string Key { get; }

		/// <summary>The removed progress.</summary>
		public QuestTracker.QuestProgress Progress { get; }
	}

	/// <summary>The tracked quest changed.</summary>
	public sealed class FocusedQuestChangedEventArgs : EventArgs
	{
		internal FocusedQuestChangedEventArgs(QuestTracker.QuestProgress progress)
		{
			Progress = progress;
		}

		/// <summary>The new head quest, or null.</summary>
		public QuestTracker.QuestProgress Progress { get; }
	}

	/// <summary>A story flag changed.</summary>
	public sealed class StoryFlagChangedEventArgs : EventArgs
	{
		internal StoryFlagChangedEventArgs(string key, int previous, int current)
		{
			Key = key;
			Previous = previous;
			Current = current;
		}

		/// <summary>Flag key.</summary>
		public string Key { get; }

		/// <summary>Previous value.</summary>
		public int Previous { get; }

		/// <summary>New value.</summary>
		public int Current { get; }
	}

	/// <summary>The loaded background music changed.</summary>
	public sealed class BgmChangedEventArgs : EventArgs
	{
		internal BgmChangedEventArgs(GameBgmTrack previous, GameBgmTrack current)
		{
			Previous = previous;
			Current = current;
		}

		/// <summary>Previous track, or null.</summary>
		public GameBgmTrack Previous { get; }

		/// <summary>New track, or null.</summary>
		public GameBgmTrack Current { get; }
	}

	/// <summary>Background music started or stopped.</summary>
	public sealed class BgmPlaybackChangedEventArgs : EventArgs
	{
		internal BgmPlaybackChangedEventArgs(bool playing)
		{
			IsPlaying = playing;
		}

		/// <summary>True while playing.</summary>
		public bool IsPlaying { get; }
	}

	/// <summary>The loader started a sound.</summary>
	public sealed class SoundPlayedEventArgs : EventArgs
	{
		internal SoundPlayedEventArgs(string cue, XX.SndPlayer player)
		{
			Cue = cue;
			Player = player;
		}

		/// <summary>Sound cue.</summary>
		public string Cue { get; }

		/// <summary>The player that plays it.</summary>
		public XX.SndPlayer Player { get; }
	}

	/// <summary>A volume setting changed.</summary>
	public sealed class VolumeChangedEventArgs : EventArgs
	{
		internal VolumeChangedEventArgs(GameVolumeChannel channel, int previous, int current)
		{
			Channel = channel;
			Previous = previous;
			Current = current;
		}

		/// <summary>The volume channel.</summary>
		public GameVolumeChannel Channel { get; }

		/// <summary>Previous volume.</summary>
		public int Previous { get; }

		/// <summary>New volume.</summary>
		public int Current { get; }
	}

	/// <summary>Incoming damage was applied.</summary>
	public sealed class DamageAppliedEventArgs : EventArgs
	{
		internal DamageAppliedEventArgs(M2Attackable target, int hp, int mp)
		{
			Target = target;
			Hp = hp;
			Mp = mp;
		}

		/// <summary>The damaged actor.</summary>
		public M2Attackable Target { get; }

		/// <summary>HP lost.</summary>
		public int Hp { get; }

		/// <summary>MP lost.</summary>
		public int Mp { get; }
	}

	/// <summary>HP damage was committed.</summary>
	public sealed class HpDamageAppliedEventArgs : EventArgs
	{
		internal HpDamageAppliedEventArgs(M2Attackable target, int damage, int hp)
		{
			Target = target;
			Damage = damage;
			Hp = hp;
		}

		/// <summary>The damaged actor.</summary>
		public M2Attackable Target { get; }

		/// <summary>HP damage.</summary>
		public int Damage { get; }

		/// <summary>HP left.</summary>
		public int Hp { get; }
	}

	/// <summary>MP damage was committed.</summary>
	public sealed class MpDamageAppliedEventArgs : EventArgs
	{
		internal MpDamageAppliedEventArgs(M2Attackable target, int damage, int mp)
		{
			Target = target;
			Damage = damage;
			Mp = mp;
		}

		/// <summary>The damaged actor.</summary>
		public M2Attackable Target { get; }

		/// <summary>MP damage.</summary>
		public int Damage { get; }

		/// <summary>MP left.</summary>
		public int Mp { get; }
	}

	/// <summary>HP or MP was recovered.</summary>
	public sealed class RecoveryAppliedEventArgs : EventArgs
	{
		internal RecoveryAppliedEventArgs(M2Attackable target, int hp, int mp)
		{
			Target = target;
			Hp = hp;
			Mp = mp;
		}

		/// <summary>The recovered actor.</summary>
		public M2Attackable Target { get; }

		/// <summary>HP gained.</summary>
		public int Hp { get; }

		/// <summary>MP gained.</summary>
		public int Mp { get; }
	}

	/// <summary>Knockback was applied.</summary>
	public sealed class KnockbackAppliedEventArgs : EventArgs
	{
		internal KnockbackAppliedEventArgs(M2Attackable target, float velocity)
		{
			Target = target;
			Velocity = velocity;
		}

		/// <summary>The actor.</summary>
		public M2Attackable Target { get; }

		/// <summary>Knockback velocity.</summary>
		public float Velocity { get; }
	}

	/// <summary>A status was added, refreshed or removed.</summary>
	public sealed class StatusChangedEventArgs : EventArgs
	{
		internal StatusChangedEventArgs(M2Attackable target, SER status)
		{
			Target = target;
			Status = status;
		}

		/// <summary>The actor.</summary>
		public M2Attackable Target { get; }

		/// <summary>The status.</summary>
		public SER Status { get; }
	}

	/// <summary>The player's state changed.</summary>
	public sealed class PlayerStateChangedEventArgs : EventArgs
	{
		internal PlayerStateChangedEventArgs(PR player, PR.STATE previous, PR.STATE current)
		{
			Player = player;
			Previous = previous;
			Current = current;
		}

		/// <summary>The player.</summary>
		public PR Player { get; }

		/// <summary>Previous state.</summary>
		public PR.STATE Previous { get; }

		/// <summary>New state.</summary>
		public PR.STATE Current { get; }
	}

	/// <summary>The player died or revived.</summary>
	public sealed class PlayerEventArgs : EventArgs
	{
		internal PlayerEventArgs(PR player)
		{
			Player = player;
		}

		/// <summary>The player.</summary>
		public PR Player { get; }
	}

	/// <summary>An enemy's state changed.</summary>
	public sealed class EnemyStateChangedEventArgs : EventArgs
	{
		internal EnemyStateChangedEventArgs(NelEnemy enemy, NelEnemy.STATE previous, NelEnemy.STATE current)
		{
			Enemy = enemy;
			Previous = previous;
			Current = current;
		}

		/// <summary>The enemy.</summary>
		public NelEnemy Enemy { get; }

		/// <summary>Previous state.</summary>
		public NelEnemy.STATE Previous { get; }

		/// <summary>New state.</summary>
		public NelEnemy.STATE Current { get; }
	}

	/// <summary>An enemy died.</summary>
	public sealed class EnemyDiedEventArgs : EventArgs
	{
		internal EnemyDiedEventArgs(NelEnemy enemy)
		{
			Enemy = enemy;
		}

		/// <summary>The enemy.</summary>
		public NelEnemy Enemy { get; }
	}

	/// <summary>A summoned battle was won.</summary>
	public sealed class BattleWonEventArgs : EventArgs
	{
		internal BattleWonEventArgs(M2LpSummon point, bool quiet)
		{
			Point = point;
			Quiet = quiet;
		}

		/// <summary>The summon point.</summary>
		public M2LpSummon Point { get; }

		/// <summary>True when the victory is quiet.</summary>
		public bool Quiet { get; }
	}

	/// <summary>An enhancer was obtained, lost, activated or deactivated.</summary>
	public sealed class EnhancerChangedEventArgs : EventArgs
	{
		internal EnhancerChangedEventArgs(ENHA.Enhancer enhancer, bool wasObtained, bool obtained, bool wasActive, bool active)
		{
			Enhancer = enhancer;
			WasObtained = wasObtained;
			Obtained = obtained;
			WasActive = wasActive;
			Active = active;
		}

		/// <summary>The enhancer.</summary>
		public ENHA.Enhancer Enhancer { get; }

		/// <summary>Obtained before.</summary>
		public bool WasObtained { get; }

		/// <summary>Obtained now.</summary>
		public bool Obtained { get; }

		/// <summary>Active before.</summary>
		public bool WasActive { get; }

		/// <summary>Active now.</summary>
		public bool Active { get; }
	}

	/// <summary>A skill was obtained, lost, enabled or reconfigured.</summary>
	public sealed class SkillChangedEventArgs : EventArgs
	{
		internal SkillChangedEventArgs(PrSkill skill, bool wasObtained, bool obtained, bool wasEnabled, bool enabled, byte previousManipulations, byte manipulations)
		{
			Skill = skill;
			WasObtained = wasObtained;
			Obtained = obtained;
			WasEnabled = wasEnabled;
			Enabled = enabled;
			PreviousManipulations = previousManipulations;
			Manipulations = manipulations;
		}

		/// <summary>The skill.</summary>
		public PrSkill Skill { get; }

		/// <summary>Obtained before.</summary>
		public bool WasObtained { get; }

		/// <summary>Obtained now.</summary>
		public bool Obtained { get; }

		/// <summary>Enabled before.</summary>
		public bool WasEnabled { get; }

		/// <summary>Enabled now.</summary>
		public bool Enabled { get; }

		/// <summary>Manipulation bits before.</summary>
		public byte PreviousManipulations { get; }

		/// <summary>Manipulation bits now.</summary>
		public byte Manipulations { get; }
	}
}
