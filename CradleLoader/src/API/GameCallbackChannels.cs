/*
 * The channels behind the CLAPI.Game.Callbacks events, one per event and named as it. The events
 * only add and remove handlers here; the patches and state watches publish to the same channels.
 */
using CradleLoader.API.Events;

namespace CradleLoader.API
{
	/// <summary>Every game callback channel.</summary>
	internal static class GameCallbackChannels
	{
		/// <summary>
		/// Holds one static GameCallbackChannel per game callback, each named by its own field
		/// through nameof, so a handler that throws is reported under a label such as "WorldStarted
		/// callback", and renaming a field changes that label. Subscribing and publishing code must
		/// reach the very same static instance. Each channel keeps its handler list for the life of
		/// the process and changes it only through Add, AddEarly and Remove, so a subscription
		/// outlives world and map changes until it is removed.
		/// </summary>
		internal static readonly GameCallbackChannel<WorldStartedEventArgs> WorldStarted = new(nameof(WorldStarted));
		/// <summary>
		/// WorldStarted and WorldEnded are separate lists. A handler added to one never runs for
		/// the other, even when the same method is added to both.
		/// </summary>
		internal static readonly GameCallbackChannel<WorldEndedEventArgs> WorldEnded = new(nameof(WorldEnded));
		internal static readonly GameCallbackChannel<SaveFailedEventArgs> SaveFailed = new(nameof(SaveFailed));
		internal static readonly GameCallbackChannel<SaveWrittenEventArgs> SaveWritten = new(nameof(SaveWritten));
		internal static readonly GameCallbackChannel<AutosaveCompletedEventArgs> AutosaveCompleted = new(nameof(AutosaveCompleted));
		internal static readonly GameCallbackChannel<LocaleChangedEventArgs> LocaleChanged = new(nameof(LocaleChanged));
		internal static readonly GameCallbackChannel<ActionPressedEventArgs> ActionPressed = new(nameof(ActionPressed));
		internal static readonly GameCallbackChannel<ActionReleasedEventArgs> ActionReleased = new(nameof(ActionReleased));
		/// <summary>
		/// MapChanged has its own argument type.
		/// </summary>
		internal static readonly GameCallbackChannel<MapChangedEventArgs> MapChanged = new(nameof(MapChanged));
		/// <summary>
		/// These four channels share MapEventArgs, so the argument type cannot tell a handler which
		/// of them fired. The handler learns that only from the channel it was added to, and a
		/// method added to several channels needs one Add per channel.
		/// </summary>
		internal static readonly GameCallbackChannel<MapEventArgs> PlayerMapReady = new(nameof(PlayerMapReady));
		internal static readonly GameCallbackChannel<MapEventArgs> MapClosed = new(nameof(MapClosed));
		internal static readonly GameCallbackChannel<MapEventArgs> MapActionInitialized = new(nameof(MapActionInitialized));
		internal static readonly GameCallbackChannel<MapEventArgs> MapActionClosed = new(nameof(MapActionClosed));
		internal static readonly GameCallbackChannel<DayNightChangedEventArgs> DayNightChanged = new(nameof(DayNightChanged));
		internal static readonly GameCallbackChannel<NightLevelChangedEventArgs> NightLevelChanged = new(nameof(NightLevelChanged));
		internal static readonly GameCallbackChannel<DangerLevelChangedEventArgs> DangerLevelChanged = new(nameof(DangerLevelChanged));
		internal static readonly GameCallbackChannel<WeatherChangedEventArgs> WeatherChanged = new(nameof(WeatherChanged));
		/// <summary>
		/// EventOpened and EventClosed both pass StoryEventArgs. The opening and the closing are
		/// told apart only by the channel.
		/// </summary>
		internal static readonly GameCallbackChannel<StoryEventArgs> EventOpened = new(nameof(EventOpened));
		internal static readonly GameCallbackChannel<StoryEventArgs> EventClosed = new(nameof(EventClosed));
		/// <summary>
		/// GameMenuOpened and GameMenuClosed likewise share GameMenuEventArgs.
		/// </summary>
		internal static readonly GameCallbackChannel<GameMenuEventArgs> GameMenuOpened = new(nameof(GameMenuOpened));
		internal static readonly GameCallbackChannel<GameMenuEventArgs> GameMenuClosed = new(nameof(GameMenuClosed));
		internal static readonly GameCallbackChannel<ItemObtainedEventArgs> ItemObtained = new(nameof(ItemObtained));
		internal static readonly GameCallbackChannel<DropCreatedEventArgs> DropCreated = new(nameof(DropCreated));
		/// <summary>
		/// ItemAdded and ItemRemoved share InventoryChangedEventArgs. ItemsTransferred and
		/// StorageCleared carry their own types, so a listener that follows every inventory change
		/// must subscribe to all four.
		/// </summary>
		internal static readonly GameCallbackChannel<InventoryChangedEventArgs> ItemAdded = new(nameof(ItemAdded));
		internal static readonly GameCallbackChannel<InventoryChangedEventArgs> ItemRemoved = new(nameof(ItemRemoved));
		internal static readonly GameCallbackChannel<ItemsTransferredEventArgs> ItemsTransferred = new(nameof(ItemsTransferred));
		internal static readonly GameCallbackChannel<StorageClearedEventArgs> StorageCleared = new(nameof(StorageCleared));
		internal static readonly GameCallbackChannel<ItemUsedEventArgs> ItemUsed = new(nameof(ItemUsed));
		internal static readonly GameCallbackChannel<MoneyChangedEventArgs> MoneyChanged = new(nameof(MoneyChanged));
		/// <summary>
		/// QuestStarted, QuestUpdated and QuestCompleted share QuestChangedEventArgs. A removal
		/// goes out on QuestRemoved with its own type, so it is not seen by handlers of these
		/// three.
		/// </summary>
		internal static readonly GameCallbackChannel<QuestChangedEventArgs> QuestStarted = new(nameof(QuestStarted));
		internal static readonly GameCallbackChannel<QuestChangedEventArgs> QuestUpdated = new(nameof(QuestUpdated));
		internal static readonly GameCallbackChannel<QuestChangedEventArgs> QuestCompleted = new(nameof(QuestCompleted));
		internal static readonly GameCallbackChannel<QuestRemovedEventArgs> QuestRemoved = new(nameof(QuestRemoved));
		internal static readonly GameCallbackChannel<FocusedQuestChangedEventArgs> FocusedQuestChanged = new(nameof(FocusedQuestChanged));
		internal static readonly GameCallbackChannel<StoryFlagChangedEventArgs> StoryFlagChanged = new(nameof(StoryFlagChanged));
		internal static readonly GameCallbackChannel<BgmChangedEventArgs> BgmChanged = new(nameof(BgmChanged));
		internal static readonly GameCallbackChannel<BgmPlaybackChangedEventArgs> BgmPlaybackChanged = new(nameof(BgmPlaybackChanged));
		internal static readonly GameCallbackChannel<SoundPlayedEventArgs> SoundPlayed = new(nameof(SoundPlayed));
		internal static readonly GameCallbackChannel<VolumeChangedEventArgs> VolumeChanged = new(nameof(VolumeChanged));
		/// <summary>
		/// DamageApplied, HpDamageApplied and MpDamageApplied are three independent lists with
		/// their own argument types. Subscribing to one brings nothing from the others.
		/// </summary>
		internal static readonly GameCallbackChannel<DamageAppliedEventArgs> DamageApplied = new(nameof(DamageApplied));
		internal static readonly GameCallbackChannel<HpDamageAppliedEventArgs> HpDamageApplied = new(nameof(HpDamageApplied));
		internal static readonly GameCallbackChannel<MpDamageAppliedEventArgs> MpDamageApplied = new(nameof(MpDamageApplied));
		internal static readonly GameCallbackChannel<RecoveryAppliedEventArgs> RecoveryApplied = new(nameof(RecoveryApplied));
		internal static readonly GameCallbackChannel<KnockbackAppliedEventArgs> KnockbackApplied = new(nameof(KnockbackApplied));
		/// <summary>
		/// StatusAdded, StatusRefreshed and StatusRemoved share StatusChangedEventArgs. The kind of
		/// change is known only from the channel.
		/// </summary>
		internal static readonly GameCallbackChannel<StatusChangedEventArgs> StatusAdded = new(nameof(StatusAdded));
		internal static readonly GameCallbackChannel<StatusChangedEventArgs> StatusRefreshed = new(nameof(StatusRefreshed));
		internal static readonly GameCallbackChannel<StatusChangedEventArgs> StatusRemoved = new(nameof(StatusRemoved));
		internal static readonly GameCallbackChannel<PlayerStateChangedEventArgs> PlayerStateChanged = new(nameof(PlayerStateChanged));
		/// <summary>
		/// PlayerDied and PlayerRevived share PlayerEventArgs.
		/// </summary>
		internal static readonly GameCallbackChannel<PlayerEventArgs> PlayerDied = new(nameof(PlayerDied));
		internal static readonly GameCallbackChannel<PlayerEventArgs> PlayerRevived = new(nameof(PlayerRevived));
		internal static readonly GameCallbackChannel<EnemyStateChangedEventArgs> EnemyStateChanged = new(nameof(EnemyStateChanged));
		internal static readonly GameCallbackChannel<EnemyDiedEventArgs> EnemyDied = new(nameof(EnemyDied));
		internal static readonly GameCallbackChannel<BattleWonEventArgs> BattleWon = new(nameof(BattleWon));
		internal static readonly GameCallbackChannel<EnhancerChangedEventArgs> EnhancerChanged = new(nameof(EnhancerChanged));
		/// <summary>
		/// A new callback takes one more line here, named through nameof like the rest. A channel
		/// nobody has subscribed to costs each Publish only an empty-array check, because the
		/// argument factory is not run.
		/// </summary>
		internal static readonly GameCallbackChannel<SkillChangedEventArgs> SkillChanged = new(nameof(SkillChanged));
	}
}
