/*
 * Gives add-ons one static entry point to the game. The top-level properties hand out fixed
 * sub-API objects, and the nested Game classes wrap the game's native singletons, registries and
 * storages so that callers never reach into them directly. Reads are forgiving: when no world,
 * controller or registry exists they return null, zero or false. Mutations first check their
 * arguments and throw on bad ones, then check native state and return false or a status instead of
 * acting. Enhancer and skill writes sit between paired watch Enter and Exit calls and are followed
 * by a recalculation or skill-connection reset, and the Callbacks events forward subscriptions to
 * GameCallbackChannels.
 */
using System;
using System.Collections.Generic;
using CradleLoader.API;
using CradleLoader.Addons.Adapters;
using CradleLoader.Addons;
using CradleLoader.EscMenu;
using UnityEngine;
using evt;
using m2d;
using nel;
using XX;
using EventReader = evt.EvReader;
using GameMenu = nel.gm.UiGameMenu;
using GameItem = nel.NelItem;
using BgmController = XX.BGM;
using SoundPlayer = XX.SndPlayer;
using QuestTracker = nel.QuestTracker;
using Quest = nel.QuestTracker.Quest;
using QuestProgress = nel.QuestTracker.QuestProgress;
using CurrencyType = nel.CoinStorage.CTYPE;

namespace CradleLoader
{
    /// <summary>
    /// Versioned runtime API for stable Game namespaces. Versioned
    /// implementation details must not leak from implementation members here.
    /// </summary>
    public static class CLAPI
    {
        /// <summary>Title-screen main menu API.</summary>
        public static CradleLoader.Title.MainMenuAPI MainMenu { get; }
            = new CradleLoader.Title.MainMenuAPI();

        /// <summary>Settings API.</summary>
        public static CradleLoader.Settings.SettingsAPI Settings { get; }
            = new CradleLoader.Settings.SettingsAPI();

        /// <summary>Localization API.</summary>
        public static CradleLoader.Localization.LocalizationAPI Localization { get; }
            = new CradleLoader.Localization.LocalizationAPI();

        /// <summary>Save API.</summary>
        public static CradleLoader.Save.SaveAPI Save { get; }
            = new CradleLoader.Save.SaveAPI();

        /// <summary>Resource API.</summary>
        public static CradleLoader.Res.ResAPI Res { get; }
            = new CradleLoader.Res.ResAPI();

        /// <summary>Event API.</summary>
        public static CradleLoader.Events.EventAPI Events { get; }
            = new CradleLoader.Events.EventAPI();

        /// <summary>Crafting API.</summary>
        public static CradleLoader.Crafting.CraftingAPI Crafting { get; }
            = new CradleLoader.Crafting.CraftingAPI();

        /// <summary>Loaded modules API.</summary>
        public static CradleLoader.Loader.ModulesAPI Modules { get; }
            = new CradleLoader.Loader.ModulesAPI();

        /// <summary>Paths API.</summary>
        public static CradleLoader.Infra.PathsAPI Paths { get; }
            = new CradleLoader.Infra.PathsAPI();

        /// <summary>Types API.</summary>
        public static CradleLoader.Infra.TypesAPI Types { get; }
            = new CradleLoader.Infra.TypesAPI();

        /// <summary>Enums API.</summary>
        public static CradleLoader.Enums.EnumsAPI Enums { get; }
            = new CradleLoader.Enums.EnumsAPI();

        /// <summary>Errors API.</summary>
        public static CradleLoader.Errors.ErrorsAPI Errors { get; }
            = new CradleLoader.Errors.ErrorsAPI();

        /// <summary>Developer console API.</summary>
        public static CradleLoader.DevConsole.DevConsoleAPI DevConsole { get; }
            = new CradleLoader.DevConsole.DevConsoleAPI();

        /// <summary>AI API: allies, factions, NPC bodies and replace rules.</summary>
        public static CradleLoader.AI.AIAPI AI { get; }
            = new CradleLoader.AI.AIAPI();

        /// <summary>
        /// Runtime access to the base game's systems.
        /// </summary>
        public static class Game
        {
            /// <summary>
            /// Runtime checks and actions for the game's built-in action names.
            /// </summary>
            public static class Input
            {
                /// <summary>Reports whether a native input is currently down.</summary>
                public static bool IsHeld(GameInputAction action)
                    => InputBinding.Value(action) > 0f;

                /// <summary>
                /// Reports whether any native input for the action is on its
                /// latest polled frame. The same-frame buffer lets polling
                /// handlers see presses delivered between polls.
                /// </summary>
                public static bool WasPressed(GameInputAction action, int bufferFrames = 1)
                {
                    // The input value is read once so that both comparisons use the same sample.
                    // As in IsHeld, a positive value means the action is down, and a press counts
                    // only when the value lies in the range (0, buffer]. For example, with
                    // bufferFrames 3 a value of 2 reads true, while a value of 5 is above the
                    // window and reads false.
                    float value = InputBinding.Value(action);
                    // Clamps the window to at least 1, so 0 or a negative bufferFrames behaves
                    // like the default and accepts only values in (0, 1].
                    int buffer = bufferFrames < 1 ? 1 : bufferFrames;
                    return value > 0f && value <= buffer;
                }

                /// <summary>
                /// Reports release, optionally requiring at least the supplied
                /// number of held frames before the release frame.
                /// </summary>
                public static bool WasReleased(
                    GameInputAction action,
                    int heldFrames = 0)
                {
                    // Only a negative value strictly between -1024 and 0 counts as a release.
                    // Zero, positive values (which IsHeld treats as held) and any value at or
                    // below -1024 all return false. For example, -3 passes this check and -1024
                    // does not.
                    float value = InputBinding.Value(action);
                    if (value >= 0f || value <= -1024f)
                    {
                        return false;
                    }
                    // A heldFrames of zero or below skips the hold-length lookup altogether.
                    // Otherwise LastHeldFrames must be at least the requested count: with
                    // heldFrames 10, a last hold of 12 returns true and a last hold of 8 returns
                    // false.
                    return heldFrames <= 0
                        || InputBinding.LastHeldFrames(action) >= heldFrames;
                }

                /// <summary>Native direction composed from current press actions.</summary>
                public static UnityEngine.Vector2 Direction
                {
                    get
                    {
                        // x is Right minus Left, so holding both cancels to 0, and each axis can
                        // only be -1, 0 or 1.
                        float x = (IsHeld(GameInputAction.Right) ? 1f : 0f)
                            - (IsHeld(GameInputAction.Left) ? 1f : 0f);
                        // y grows downward: Down gives +1 and Up gives -1. This is the opposite of
                        // the usual Unity upward-positive convention.
                        float y = (IsHeld(GameInputAction.Down) ? 1f : 0f)
                            - (IsHeld(GameInputAction.Up) ? 1f : 0f);
                        // The vector is not normalized, so a diagonal such as Right plus Up gives
                        // (1, -1) with a length of about 1.414. Callers that need unit length must
                        // normalize it themselves.
                        return new UnityEngine.Vector2(x, y);
                    }
                }

                /// <summary>
                /// Completely clears native input state for the provided
                /// registry key. Callers should include the mount in private
                /// keys to prevent collisions.
                /// </summary>
                public static void ClearState(string key, bool onlyPressDown = true)
                {
                    // The check runs before the native call, so a null or empty key never reaches
                    // IN.clearKeyState. The onlyPressDown flag is passed through unchanged.
                    if (string.IsNullOrEmpty(key))
                    {
                        throw new ArgumentException("Key cannot be empty.", "key");
                    }
                    XX.IN.clearKeyState(key, onlyPressDown);
                }
            }

            /// <summary>Runtime readiness for files mounted into the game VFS.</summary>
            public static class Assets
            {
                /// <summary>True after Alice has called its public init callback.</summary>
                public static bool IsReady => GameSessionRuntime.IsReady;

                /// <summary>
                /// Runs an action immediately after mods initialize, or as soon
                /// as the game reaches that stage if registration is later.
                /// </summary>
                public static void WhenReady(Action action)
                {
                    // The throw expression is evaluated before the call, so a null action throws
                    // here and nothing is registered with GameSessionRuntime. Whether the action
                    // runs now or later is decided there.
                    GameSessionRuntime.WhenReady(action
                        ?? throw new ArgumentNullException("action"));
                }
            }

            /// <summary>Current native language state.</summary>
            public static class Localization
            {
                /// <summary>Current language family key; examples: en, ja, zh-hans.</summary>
                public static string CurrentLocale => TX.getCurrentFamily()?.key;
            }

            /// <summary>
            /// Public world mutations routed through the game's forwarding API.
            /// Every mutation requires an active world.
            /// </summary>
            public static class World
            {
                /// <summary>Temporary weather flag used by native Night.hasWeather.</summary>
                const string TemporaryWeatherFlagKey = "cl_weather";

                /// <summary>Reports whether this API owns the current temporary world.</summary>
                public static bool IsTemporary => TemporaryWorldRuntime.IsActive;

                /// <summary>
                /// Starts a temporary world from the requested mount's attracted
                /// map. The current quiet EBG save identity is preserved.
                /// </summary>
                public static bool TryStartTemporary(string firstMapKey = null)
                    => TemporaryWorldRuntime.TryStart(firstMapKey);

                /// <summary>
                /// Returns a temporary world to its playable return point with
                /// native map transfer. Persistent or ended worlds refuse.
                /// </summary>
                public static bool ReturnFromTemporary()
                    => TemporaryWorldRuntime.RequestReturn();

                /// <summary>Currently active map, or null outside a world.</summary>
                public static Map2d CurrentMap => GameBinding.CurrentMap;

                /// <summary>Current player mover, or null outside an active world.</summary>
                public static PR CurrentPlayer => GameBinding.Player;

                /// <summary>Enters a map by its native registry key.</summary>
                public static Map2d ChangeMap(string mapKey)
                {
                    // ChangeMap checks in a fixed order. An empty key throws even outside a world.
                    // A missing M2DBase returns null without throwing. Only after that does an
                    // unknown key throw, so an unknown key outside a world returns null rather
                    // than an exception.
                    if (string.IsNullOrEmpty(mapKey))
                    {
                        throw new ArgumentException("Map key cannot be empty.", "mapKey");
                    }
                    M2DBase m2d = M2DBase.Instance;
                    if (m2d == null)
                    {
                        return null;
                    }
                    // FindMap returns null both for an unknown key and for an absent map object,
                    // and both cases become an ArgumentException here.
                    Map2d target = FindMap(m2d, mapKey)
                        ?? throw new ArgumentException(
                            "No such map in this game version: " + mapKey + ".", "mapKey");
                    // When changeMap returns null, the requested target is used instead. This way
                    // the caller always gets a map back, and the player is placed on the map that
                    // was asked for.
                    Map2d result = m2d.changeMap(target) ?? target;
                    // Placement is skipped when there is no player. The map change has already
                    // happened by then and is not undone.
                    GameBinding.Player?.setToDefaultPosition(false, result);
                    return result;
                }

                /// <summary>Checks the current game's map object without changing state.</summary>
                public static bool HasMap(string mapKey)
                {
                    // HasMap never throws: an empty key, no M2DBase or no map object all read as
                    // false, and no map state is touched.
                    M2DBase m2d = M2DBase.Instance;
                    return !string.IsNullOrEmpty(mapKey) && m2d != null
                        && FindMap(m2d, mapKey) != null;
                }

                static Map2d FindMap(M2DBase m2d, string mapKey)
                {
                    // Shared by ChangeMap and HasMap. The null-conditional makes an absent map
                    // object give null, which ChangeMap turns into an exception and HasMap into
                    // false.
                    return m2d.getMapObject()?.Get(mapKey);
                }

                /// <summary>Current night value on map loads.</summary>
                public static bool IsNight => GameBinding.Night?.isNight() ?? false;

                /// <summary>Test one native weather flag in temporary or base state.</summary>
                public static bool HasWeather(GameWeather weather)
                    => GameBinding.Night?.hasWeather((WeatherItem.WEATHER)weather) ?? false;

                /// <summary>
                /// Reports whether two weather states use the same native slot.
                /// Run shell state also participates in the native conflict.
                /// </summary>
                public static bool WeatherConflicts(GameWeather first, GameWeather second)
                    => WeatherOverrideRuntime.Conflicts(first, second);

                /// <summary>
                /// Applies a temporary authored state and restores the previous
                /// state from a finally block. Same-slot nesting is rejected.
                /// </summary>
                public static IDisposable OverrideWeather(
                    params GameWeather[] weather)
                    => WeatherOverrideRuntime.Begin(weather);

                /// <summary>
                /// Sets the current temporary weather. Normal clears all native
                /// states. Returns the resulting value of HasWeather.
                /// </summary>
                public static bool SetWeather(GameWeather weather)
                {
                    // Rejects any integer cast to GameWeather that names no declared member.
                    // ClearWeather comes through this same check with Normal.
                    if (!Enum.IsDefined(typeof(GameWeather), weather))
                    {
                        throw new ArgumentException(
                            string.Format("Unknown weather: {0}.", weather), "weather");
                    }
                    NightController night = GameBinding.Night;
                    // Returns false when there is no night controller, or when an OverrideWeather
                    // scope is active on this controller. Weather set by an override therefore
                    // cannot be replaced here while that scope is still open and expecting to
                    // restore its saved state.
                    if (night == null || WeatherOverrideRuntime.IsActive(night))
                    {
                        return false;
                    }
                    if (weather == GameWeather.Normal)
                    {
                        // Normal resets the temporary slot under the same key to -1 and then
                        // clears native weather. It returns true without reading the state back.
                        night.initTemporaryWeather(TemporaryWeatherFlagKey, -1);
                        night.clearWeather();
                        return true;
                    }
                    // Other weathers are sent as a one-bit mask. For example, a weather whose enum
                    // value is 3 gives 1 << 3 = 8. The result is read back through HasWeather, so
                    // a state the native side did not take reports false.
                    night.initTemporaryWeather(TemporaryWeatherFlagKey, 1 << (int)weather);
                    return HasWeather(weather);
                }

                /// <summary>Clears temporary weather and restores the base weather value.</summary>
                public static bool ClearWeather()
                    => SetWeather(GameWeather.Normal);

                /// <summary>Current native night danger value on map loads.</summary>
                public static float DangerLevel => GameBinding.Night?.getDangerLevel() ?? 0f;

                /// <summary>
                /// Silently sets the night's additional danger bonus. Negative
                /// values are rejected and Pref.last_danger_level is clamped.
                /// </summary>
                public static bool SetDangerBonus(int value)
                {
                    // A negative value throws before the night lookup, so it throws even outside a
                    // world. The return value only says whether a night controller existed, not
                    // whether the bonus changed.
                    if (value < 0)
                    {
                        throw new ArgumentOutOfRangeException(
                            "value", value, "Danger bonus cannot be negative.");
                    }
                    NightController night = GameBinding.Night;
                    // The null-conditional skips the write when there is no night, and the next
                    // line then returns false.
                    night?.setAdditionalDangerLevelManual(value);
                    return night != null;
                }

                /// <summary>Sets the same dark switch the game uses for dark maps and rooms.</summary>
                public static bool SetDark(bool enabled)
                {
                    M2DBase m2d = M2DBase.Instance;
                    if (m2d == null)
                    {
                        return false;
                    }
                    // The level is set to exactly 1 or exactly 0; this API offers no values in
                    // between. It returns true whenever M2DBase exists, whatever the previous
                    // level was.
                    m2d.map_dark_area_level = enabled ? 1.0f : 0.0f;
                    return true;
                }

            }

            /// <summary>
            /// Native item registry lookup.
            /// </summary>
            public static class Items
            {
                /// <summary>Native item by the published key or native addon key.</summary>
                public static GameItem Find(string itemKey)
                {
                    // Returns null before any lookup when the native item table is not loaded, so
                    // neither GetById call runs against an empty registry.
                    if (string.IsNullOrEmpty(itemKey) || NelItem.OData == null)
                    {
                        return null;
                    }
                    // The key is first tried as a native item key. Only on a miss is it translated
                    // with AliceItemCatalogAdapter.NativeKeyOfAddonId against AddonRuntime.Catalog
                    // and tried again. If a native key and an add-on id share the same text, the
                    // native item wins.
                    return NelItem.GetById(itemKey, true)
                        ?? NelItem.GetById(AliceItemCatalogAdapter.NativeKeyOfAddonId(
                            AddonRuntime.Catalog, itemKey), true);
                }
            }

            /// <summary>The player's shared native item inventory.</summary>
            public static class Inventory
            {
                /// <summary>Main storage for the current world; null outside a world.</summary>
                public static ItemStorage Main => GameBinding.Inventory;
            }

            /// <summary>ESC game-menu page registration and current GUI access.</summary>
            public static class Menu
            {
                /// <summary>True while the game's ESC menu is the active GUI family.</summary>
                public static bool IsOpen => GameBinding.Menu?.isActive() ?? false;

                /// <summary>Currently active ESC-menu box, or null while closed.</summary>
                public static GameMenu Current
                {
                    get
                    {
                        // Reads GameBinding.Menu once and returns it only while it is active. A
                        // menu object that exists but is inactive reads as null, matching IsOpen.
                        GameMenu menu = GameBinding.Menu;
                        return menu != null && menu.isActive() ? menu : null;
                    }
                }

                /// <summary>
                /// Opens the game's native ESC menu through its existing state
                /// waiter. Returns true when an open/render request is accepted.
                /// </summary>
                public static bool Open()
                {
                    // Open needs the runtime, its menu, a current map and the player. Without any
                    // of them it returns false and requests nothing.
                    NelM2DBase runtime = GameBinding.NelM2D;
                    if (runtime == null
                        || runtime.GM == null
                        || runtime.curMap == null
                        || runtime.PlayerNoel == null)
                    {
                        return false;
                    }
                    // A menu that is already active, or already requested with GAMEOPEN, returns
                    // true without writing the request again, so repeated calls are idempotent.
                    if (runtime.GM.isActive()
                        || runtime.menu_open_ == NelM2DBase.MENU_OPEN.GAMEOPEN)
                    {
                        return true;
                    }
                    // These native states block opening. The method returns false without touching
                    // menu_open, so no request is left pending for later.
                    if (!runtime.can_open_gamemenu
                        || !runtime.pre_map_active
                        || runtime.transferring_game_stopping
                        || runtime.Freezer.isPausing())
                    {
                        return false;
                    }
                    // Writes through the menu_open property and then reads back the menu_open_
                    // field. The result reflects what the setter actually stored, so a request the
                    // setter does not keep reports false.
                    runtime.menu_open = NelM2DBase.MENU_OPEN.GAMEOPEN;
                    return runtime.menu_open_ == NelM2DBase.MENU_OPEN.GAMEOPEN;
                }

                /// <summary>
                /// Adds a persistent native-menu page. Insert index 0 is the
                /// page nearest the top; -1 appends at the end. Ordinary use
                /// needs no patch, key, or add/clear lifecycle.
                /// </summary>
                public static int AddCategory(string displayName,
                    Action<UiBoxDesigner> buildContent,
                    Func<bool> canEnter = null, int insertIndex = -1)
                {
                    // All four arguments go through unchanged, including the default -1 insert
                    // index. The returned int is whatever GameMenuCategories.Add reports.
                    return GameMenuCategories.Add(
                        displayName, buildContent, canEnter, insertIndex);
                }
            }

            /// <summary>Authored-event start and source-preserving replacement.</summary>
            public static class Events
            {
                /// <summary>
                /// Starts a native event by registry key without interrupting
                /// or destroying the currently playing event.
                /// </summary>
                public static EventReader Start(string eventKey)
                {
                    // An empty key throws before EV is touched, so no event is stacked.
                    if (string.IsNullOrEmpty(eventKey))
                    {
                        throw new ArgumentException(
                            "Event key cannot be empty.", "eventKey");
                    }
                    // Stacks the event with -1 as the third argument, where Change passes 0. Evend
                    // and evStart are never called here, so whatever is currently playing keeps
                    // running and the new reader waits its turn.
                    return EV.stack(eventKey, 0, -1, null, null);
                }

                /// <summary>
                /// Replaces exactly one active event through the native end
                /// handler. Returns null if that handler refuses, keeping a
                /// repeated-run guard armed; otherwise waits for next step.
                /// </summary>
                public static EventReader Change(string eventKey)
                {
                    if (string.IsNullOrEmpty(eventKey))
                    {
                        throw new ArgumentException(
                            "Event key cannot be empty.", "eventKey");
                    }
                    // The active state is sampled before stacking, so the reader stacked next
                    // cannot itself count as the active event.
                    bool hadActive = EV.isActive(true);
                    // The new event is stacked before anything is ended. If the end handler later
                    // refuses, this reader is not handed back to the caller.
                    EventReader reader = EV.stack(
                        eventKey, 0, 0, null, null);
                    if (hadActive)
                    {
                        // evEnd(false) asks the native end handler to finish the current event. On
                        // refusal the method returns null and does not call evStart.
                        if (!EV.evEnd(false))
                        {
                            return null;
                        }
                        // Restarts the event runner after a successful end. When no event was
                        // active, neither evEnd nor evStart runs and the stacked reader is
                        // returned directly.
                        EV.evStart();
                    }
                    return reader;
                }
            }

            /// <summary>Native quest registry and tracker access.</summary>
            public static class Quests
            {
                /// <summary>Current tracker, or null before save data is loaded.</summary>
                public static QuestTracker Tracker => GameBinding.Quests;

                /// <summary>Find a native quest by key.</summary>
                public static Quest Find(string questKey)
                {
                    // Null or empty keys, and a missing tracker, both give null. The tracker is
                    // asked with true as its second argument.
                    return string.IsNullOrEmpty(questKey)
                        ? null
                        : GameBinding.Quests?.Get(questKey, true);
                }

                /// <summary>Returns live progress; optionally includes completed entries.</summary>
                public static QuestProgress GetProgress(string questKey, bool includeFinished = true)
                {
                    // Both the tracker and the quest must exist. The includeFinished flag is
                    // passed straight to getProgressObject.
                    QuestTracker tracker = GameBinding.Quests;
                    Quest quest = Find(questKey);
                    return tracker != null && quest != null
                        ? tracker.getProgressObject(quest, includeFinished)
                        : null;
                }

                /// <summary>
                /// Removes an active quest. Completed progress is removed only
                /// when <paramref name="alsoFinished"/> is true.
                /// </summary>
                public static bool Remove(string questKey, bool alsoFinished = false)
                {
                    // Unlike Find and GetProgress, which return null, Remove throws on an empty
                    // key.
                    if (string.IsNullOrEmpty(questKey))
                    {
                        throw new ArgumentException("Quest key cannot be empty.", "questKey");
                    }
                    QuestTracker tracker = GameBinding.Quests;
                    Quest quest = Find(questKey);
                    if (tracker == null || quest == null)
                    {
                        return false;
                    }
                    // Refuses when there is nothing removable. If the quest has only finished
                    // progress and alsoFinished is false, the first lookup is null and the second
                    // clause holds, so it returns false. With alsoFinished true and finished
                    // progress present, removal goes ahead.
                    if (tracker.getProgressObject(quest, false) == null
                        && !(alsoFinished && tracker.getProgressObject(quest, true) != null))
                    {
                        return false;
                    }
                    // Returns true without reading the tracker back after remove.
                    tracker.remove(questKey, alsoFinished);
                    return true;
                }
            }

            /// <summary>Native coin storage.</summary>
            public static class Economy
            {
                /// <summary>Native per-currency cap.</summary>
                public static uint MaxAmount => 999999u;

                /// <summary>Current total amount of one supported currency.</summary>
                public static uint GetAmount(GameCurrency currency)
                    => CoinStorage.getCount(ToNative(currency));

                /// <summary>Adds money through the native saturated path.</summary>
                public static uint Add(GameCurrency currency, int amount)
                {
                    // The currency is converted first, so an undefined currency throws
                    // ArgumentException even when the amount is also negative.
                    CurrencyType nativeCurrency = ToNative(currency);
                    if (amount < 0)
                    {
                        throw new ArgumentOutOfRangeException(
                            "amount", amount, "Use Spend to reduce money.");
                    }
                    // An amount of zero skips the native call and simply reports the current
                    // balance.
                    if (amount > 0)
                    {
                        CoinStorage.addCount(amount, nativeCurrency, true);
                    }
                    // The balance is read again rather than computed as old plus amount, so it
                    // reflects any limit the native add applied.
                    return CoinStorage.getCount(nativeCurrency);
                }

                /// <summary>
                /// Spends exactly <paramref name="amount"/>; returns false and
                /// changes nothing when the balance is insufficient.
                /// </summary>
                public static bool Spend(GameCurrency currency, int amount)
                {
                    // As in Add, currency validation comes before the amount check.
                    CurrencyType nativeCurrency = ToNative(currency);
                    if (amount < 0)
                    {
                        throw new ArgumentOutOfRangeException(
                            "amount", amount, "Use Add to increase money.");
                    }
                    // The uint cast is exact because negative amounts have already thrown. For
                    // example, with a balance of 50, spending 80 returns false and changes
                    // nothing, while spending 50 goes ahead.
                    if (CoinStorage.getCount(nativeCurrency) < (uint)amount)
                    {
                        return false;
                    }
                    // Spending zero passes the balance check and returns true without any native
                    // call.
                    if (amount > 0)
                    {
                        CoinStorage.reduceCount(amount, nativeCurrency, true);
                    }
                    return true;
                }

                /// <summary>
                /// Validates, then casts the number directly. This relies on every GameCurrency
                /// member having the same numeric value as the matching CoinStorage.CTYPE member.
                /// </summary>
                static CurrencyType ToNative(GameCurrency currency)
                {
                    if (!Enum.IsDefined(typeof(GameCurrency), currency))
                    {
                        throw new ArgumentException(
                            string.Format("Unknown currency: {0}.", currency),
                            "currency");
                    }
                    return (CurrencyType)currency;
                }
            }

            /// <summary>Game audio players and their public BGM controls.</summary>
            public static class Audio
            {
                /// <summary>
                /// Starts a native sound cue; inspect <see cref="SoundPlayer.is_valid"/>
                /// before relying on successful playback.
                /// </summary>
                public static SoundPlayer Play(string cue, bool loop = false)
                {
                    // An empty cue throws before GameAudioRuntime is reached. The loop flag is
                    // passed through unchanged.
                    if (string.IsNullOrEmpty(cue))
                    {
                        throw new ArgumentException("Cue cannot be empty.", "cue");
                    }
                    return GameAudioRuntime.Play(cue, loop);
                }

                /// <summary>Releases a player previously returned by Play.</summary>
                public static bool Stop(SoundPlayer player)
                {
                    // Forwards without its own null check, so the result for a null or foreign
                    // player is whatever GameAudioRuntime.Stop returns.
                    return GameAudioRuntime.Stop(player);
                }

                /// <summary>Global background-music controller.</summary>
                public static class Bgm
                {
                    /// <summary>
                    /// Measured in frames, not seconds. With the 60 frames per second that ToFrames
                    /// uses, 120 frames is two seconds.
                    /// </summary>
                    const float DefaultFadeFrames = 120f;

                    /// <summary>Loads a cue into the native BGM controller.</summary>
                    public static bool Load(string timing, string cue)
                    {
                        // Cue validation runs outside Control, so an empty cue throws even when no
                        // BGM player exists. The timing string is not checked here.
                        RequireCue(cue);
                        // Like every BGM action here, this returns false without touching the
                        // controller when no current player exists.
                        return Control(() => BgmController.load(timing, cue, true));
                    }

                    /// <summary>Starts the loaded background-music cue immediately.</summary>
                    public static bool Play()
                    {
                        // Starts playback with 0 passed to play.
                        return Control(() => BgmController.play(0f));
                    }

                    /// <summary>Stops the loaded cue immediately.</summary>
                    public static bool Stop()
                    {
                        // Calls the native stop with false and true, whatever state the player is
                        // in.
                        return Control(() => BgmController.stop(false, true));
                    }

                    /// <summary>Fades the loaded cue from silence to full volume.</summary>
                    public static bool FadeIn(float seconds)
                    {
                        // Fades toward a target of 100 over the converted frame count. For
                        // example, 2 seconds becomes 120 frames, and zero or negative seconds
                        // becomes an immediate 0-frame fade.
                        return Control(() => BgmController.fadein(100f, ToFrames(seconds)));
                    }

                    /// <summary>
                    /// Fades the loaded cue to silence and stops it afterward.
                    /// </summary>
                    public static bool FadeOut(float seconds)
                    {
                        // Fades toward 0 over the converted frames, with true as the third
                        // argument to fadeout.
                        return Control(() => BgmController.fadeout(0f, ToFrames(seconds), true));
                    }

                    /// <summary>
                    /// Loads and starts a cue, crossfading unless
                    /// <paramref name="immediate"/> is true.
                    /// </summary>
                    public static bool Replace(string timing, string cue, bool immediate = false)
                    {
                        RequireCue(cue);
                        // Load and replace run inside one Control call, so either both happen or,
                        // without a current player, neither does.
                        return Control(() =>
                        {
                            BgmController.load(timing, cue, true);
                            // The same fade length is used for both replace arguments: 0 for
                            // immediate, otherwise 120 frames.
                            float fade = immediate ? 0f : DefaultFadeFrames;
                            BgmController.replace(fade, fade, true, true, 1f);
                        });
                    }

                    /// <summary>True only while the active background controller is playing.</summary>
                    public static bool IsPlaying
                    {
                        get
                        {
                            // CurPl is checked first, and the && stops isFrontPlaying from being
                            // called when no player exists.
                            return BgmController.CurPl != null && BgmController.isFrontPlaying();
                        }
                    }

                    /// <summary>
                    /// Exact cue/timing currently loaded into the active
                    /// background controller, or null when none is loaded.
                    /// </summary>
                    public static GameBgmTrack CurrentTrack
                    {
                        get
                        {
                            // With no current player there is no track, so null comes back before
                            // the native getter is called.
                            if (BgmController.CurPl == null)
                            {
                                return null;
                            }
                            string cue;
                            string timing;
                            // The out parameters arrive as timing and then cue, and they are
                            // passed to GameBgmTrack in that same order.
                            BgmController.getFrontBgm(out timing, out cue);
                            // An empty or null cue gives null even when a timing string came back.
                            return string.IsNullOrEmpty(cue)
                                ? null
                                : new GameBgmTrack(timing, cue);
                        }
                    }

                    static float ToFrames(float seconds)
                    {
                        // A linear conversion at 60 frames per second with no upper limit. For
                        // example, 1.5 seconds becomes 90 frames, and any value of zero or below
                        // becomes 0.
                        return seconds <= 0f ? 0f : seconds * 60f;
                    }

                    static void RequireCue(string cue)
                    {
                        // Shared by Load and Replace so both reject null and empty cues with the
                        // same message and parameter name.
                        if (string.IsNullOrEmpty(cue))
                        {
                            throw new ArgumentException("Cue cannot be empty.", "cue");
                        }
                    }

                    static bool Control(Action action)
                    {
                        // The only guard the BGM methods share. Exceptions from the action are not
                        // caught, and true means only that the action ran, not that native
                        // playback changed.
                        if (BgmController.CurPl == null)
                        {
                            return false;
                        }
                        action();
                        return true;
                    }
                }
            }

            /// <summary>Public native observation channel index.</summary>
            public static class Callbacks
            {

                /// <summary>Raised when a world has been loaded and entered.</summary>
                public static event EventHandler<WorldStartedEventArgs> WorldStarted
                {
                    // Each event accessor in this class only forwards to the matching channel in
                    // GameCallbackChannels. The class holds no delegate fields, so when and how
                    // handlers are called, and what repeated adds or removals do, are decided by
                    // the channel.
                    add => GameCallbackChannels.WorldStarted.Add(value);
                    remove => GameCallbackChannels.WorldStarted.Remove(value);
                }

                /// <summary>
                /// Raised when the game closes its active world. A true save
                /// result does not imply a save was written.
                /// </summary>
                public static event EventHandler<WorldEndedEventArgs> WorldEnded
                {
                    // The save flag carried by this event does not mean a file was written; only
                    // SaveWritten follows an actual file output.
                    add => GameCallbackChannels.WorldEnded.Add(value);
                    remove => GameCallbackChannels.WorldEnded.Remove(value);
                }

                /// <summary>
                /// Raised when native save serialization or On_save reports
                /// failure.
                /// </summary>
                public static event EventHandler<SaveFailedEventArgs> SaveFailed
                {
                    add => GameCallbackChannels.SaveFailed.Add(value);
                    remove => GameCallbackChannels.SaveFailed.Remove(value);
                }

                /// <summary>
                /// Raised after native file output and On_after_save complete.
                /// Instance save and explicit generic save do not raise this.
                /// </summary>
                public static event EventHandler<SaveWrittenEventArgs> SaveWritten
                {
                    add => GameCallbackChannels.SaveWritten.Add(value);
                    remove => GameCallbackChannels.SaveWritten.Remove(value);
                }

                /// <summary>Raised when any native autosave request completes.</summary>
                public static event EventHandler<AutosaveCompletedEventArgs> AutosaveCompleted
                {
                    add => GameCallbackChannels.AutosaveCompleted.Add(value);
                    remove => GameCallbackChannels.AutosaveCompleted.Remove(value);
                }

                /// <summary>Raised after a language-family switch. Family is null during reset/no family.</summary>
                public static event EventHandler<LocaleChangedEventArgs> LocaleChanged
                {
                    add => GameCallbackChannels.LocaleChanged.Add(value);
                    remove => GameCallbackChannels.LocaleChanged.Remove(value);
                }

                /// <summary>Raised on action-assignment state transitions; subscribe and poll in Initialize.</summary>
                public static event EventHandler<ActionPressedEventArgs> ActionPressed
                {
                    // Press and release are separate channels, so a handler that needs both must
                    // subscribe to ActionPressed and ActionReleased individually.
                    add => GameCallbackChannels.ActionPressed.Add(value);
                    remove => GameCallbackChannels.ActionPressed.Remove(value);
                }

                /// <summary>Raised when an assigned action ends.</summary>
                public static event EventHandler<ActionReleasedEventArgs> ActionReleased
                {
                    add => GameCallbackChannels.ActionReleased.Add(value);
                    remove => GameCallbackChannels.ActionReleased.Remove(value);
                }

                /// <summary>
                /// Raised after each native map transition when a world exists.
                /// Unlike PlayerMapReady, this also covers craft-maker capture
                /// maps, which are transitions but not mounted quests.
                /// </summary>
                public static event EventHandler<MapChangedEventArgs> MapChanged
                {
                    add => GameCallbackChannels.MapChanged.Add(value);
                    remove => GameCallbackChannels.MapChanged.Remove(value);
                }

                /// <summary>
                /// Raised after native map-change cleanup/quest domains, before
                /// null maps are replaced by the home level. Per-map actor
                /// actions are not guaranteed to have initialized yet.
                /// </summary>
                public static event EventHandler<MapEventArgs> PlayerMapReady
                {
                    add => GameCallbackChannels.PlayerMapReady.Add(value);
                    remove => GameCallbackChannels.PlayerMapReady.Remove(value);
                }

                /// <summary>Raised when the current map is closed without teleporting.</summary>
                public static event EventHandler<MapEventArgs> MapClosed
                {
                    add => GameCallbackChannels.MapClosed.Add(value);
                    remove => GameCallbackChannels.MapClosed.Remove(value);
                }

                /// <summary>
                /// Raised by native ReactionAssigner.initAction immediately
                /// after map block, enemy, and item/event actions are rebuilt.
                /// </summary>
                public static event EventHandler<MapEventArgs> MapActionInitialized
                {
                    add => GameCallbackChannels.MapActionInitialized.Add(value);
                    remove => GameCallbackChannels.MapActionInitialized.Remove(value);
                }

                /// <summary>
                /// Raised from a native ReactionAssigner.closeAction guard
                /// patch immediately before the map-scoped action tables are
                /// cleared, while generated actor state is still observable.
                /// Subscribers must avoid throwing.
                /// </summary>
                public static event EventHandler<MapEventArgs> MapActionClosed
                {
                    // The accessor forwards the handler as given and adds no exception wrapper, so
                    // the rule that subscribers must not throw is left to each subscriber.
                    add => GameCallbackChannels.MapActionClosed.Add(value);
                    remove => GameCallbackChannels.MapActionClosed.Remove(value);
                }

                /// <summary>Raised when the native day/night state changes.</summary>
                public static event EventHandler<DayNightChangedEventArgs> DayNightChanged
                {
                    add => GameCallbackChannels.DayNightChanged.Add(value);
                    remove => GameCallbackChannels.DayNightChanged.Remove(value);
                }

                /// <summary>Raised when native night status changes.</summary>
                public static event EventHandler<NightLevelChangedEventArgs> NightLevelChanged
                {
                    add => GameCallbackChannels.NightLevelChanged.Add(value);
                    remove => GameCallbackChannels.NightLevelChanged.Remove(value);
                }

                /// <summary>
                /// Raised after a successful explicit change to the native
                /// night DangerLevel. Map and night-state restoration that
                /// reads the value back does not raise this event.
                /// </summary>
                public static event EventHandler<DangerLevelChangedEventArgs> DangerLevelChanged
                {
                    add => GameCallbackChannels.DangerLevelChanged.Add(value);
                    remove => GameCallbackChannels.DangerLevelChanged.Remove(value);
                }

                /// <summary>Raised when the effective weather shell or temporary tag changes.</summary>
                public static event EventHandler<WeatherChangedEventArgs> WeatherChanged
                {
                    add => GameCallbackChannels.WeatherChanged.Add(value);
                    remove => GameCallbackChannels.WeatherChanged.Remove(value);
                }

                /// <summary>Raised when a native story/event runner opens.</summary>
                public static event EventHandler<StoryEventArgs> EventOpened
                {
                    add => GameCallbackChannels.EventOpened.Add(value);
                    remove => GameCallbackChannels.EventOpened.Remove(value);
                }

                /// <summary>Raised before an active story/event closes.</summary>
                public static event EventHandler<StoryEventArgs> EventClosed
                {
                    add => GameCallbackChannels.EventClosed.Add(value);
                    remove => GameCallbackChannels.EventClosed.Remove(value);
                }

                /// <summary>
                /// Raised after the public menu open API transfers control to
                /// the native game-menu GUI. After-render hooks run afterwards.
                /// </summary>
                public static event EventHandler<GameMenuEventArgs> GameMenuOpened
                {
                    add => GameCallbackChannels.GameMenuOpened.Add(value);
                    remove => GameCallbackChannels.GameMenuOpened.Remove(value);
                }

                /// <summary>
                /// Raised after the native game-menu box was closed and its
                /// close event chain was opened.
                /// </summary>
                public static event EventHandler<GameMenuEventArgs> GameMenuClosed
                {
                    add => GameCallbackChannels.GameMenuClosed.Add(value);
                    remove => GameCallbackChannels.GameMenuClosed.Remove(value);
                }

                /// <summary>
                /// Raised after native storage accepts ordinary or event-managed
                /// item delivery. Drop vacuum is represented by DropCreated.
                /// </summary>
                public static event EventHandler<ItemObtainedEventArgs> ItemObtained
                {
                    // Drop pickups come through DropCreated rather than here, so a subscriber that
                    // wants every item gain needs both channels.
                    add => GameCallbackChannels.ItemObtained.Add(value);
                    remove => GameCallbackChannels.ItemObtained.Remove(value);
                }

                /// <summary>Raised after native drop actors have been assigned to a map.</summary>
                public static event EventHandler<DropCreatedEventArgs> DropCreated
                {
                    add => GameCallbackChannels.DropCreated.Add(value);
                    remove => GameCallbackChannels.DropCreated.Remove(value);
                }

                /// <summary>
                /// Raised by native storage after a positive add; event-only
                /// UI/evaluation counters do not raise. Account transfer does
                /// not use this one-way event.
                /// </summary>
                public static event EventHandler<InventoryChangedEventArgs> ItemAdded
                {
                    add => GameCallbackChannels.ItemAdded.Add(value);
                    remove => GameCallbackChannels.ItemAdded.Remove(value);
                }

                /// <summary>
                /// Raised by native storage after a positive reduction/removal,
                /// including replay-managed remove state. Account transfer
                /// does not use this one-way event.
                /// </summary>
                public static event EventHandler<InventoryChangedEventArgs> ItemRemoved
                {
                    add => GameCallbackChannels.ItemRemoved.Add(value);
                    remove => GameCallbackChannels.ItemRemoved.Remove(value);
                }

                /// <summary>
                /// Raised once from native storage after an authoritative
                /// external transfer completes. Individual item adds/removals
                /// intentionally do not raise.
                /// </summary>
                public static event EventHandler<ItemsTransferredEventArgs> ItemsTransferred
                {
                    add => GameCallbackChannels.ItemsTransferred.Add(value);
                    remove => GameCallbackChannels.ItemsTransferred.Remove(value);
                }

                /// <summary>
                /// Raised when native storage clears only the current EBG run's
                /// non-Precious account scope.
                /// </summary>
                public static event EventHandler<StorageClearedEventArgs> StorageCleared
                {
                    add => GameCallbackChannels.StorageCleared.Add(value);
                    remove => GameCallbackChannels.StorageCleared.Remove(value);
                }

                /// <summary>
                /// Raised only after native item use consumes nonzero count;
                /// no-op, failed, or zero-count uses do not raise. Event-driven
                /// handlers are not themselves exception protected.
                /// </summary>
                public static event EventHandler<ItemUsedEventArgs> ItemUsed
                {
                    // As with the other accessors, nothing here wraps the handler, so exceptions
                    // from handlers are dealt with, if at all, by the channel.
                    add => GameCallbackChannels.ItemUsed.Add(value);
                    remove => GameCallbackChannels.ItemUsed.Remove(value);
                }

                /// <summary>Raised after a native currency count changes successfully.</summary>
                public static event EventHandler<MoneyChangedEventArgs> MoneyChanged
                {
                    add => GameCallbackChannels.MoneyChanged.Add(value);
                    remove => GameCallbackChannels.MoneyChanged.Remove(value);
                }

                /// <summary>Raised after native quest creation. Repeated start attempts do not raise.</summary>
                public static event EventHandler<QuestChangedEventArgs> QuestStarted
                {
                    add => GameCallbackChannels.QuestStarted.Add(value);
                    remove => GameCallbackChannels.QuestStarted.Remove(value);
                }

                /// <summary>Raised after native live quest progress is replaced.</summary>
                public static event EventHandler<QuestChangedEventArgs> QuestUpdated
                {
                    add => GameCallbackChannels.QuestUpdated.Add(value);
                    remove => GameCallbackChannels.QuestUpdated.Remove(value);
                }

                /// <summary>Raised after native quest completion. Removal events are not mapped here.</summary>
                public static event EventHandler<QuestChangedEventArgs> QuestCompleted
                {
                    add => GameCallbackChannels.QuestCompleted.Add(value);
                    remove => GameCallbackChannels.QuestCompleted.Remove(value);
                }

                /// <summary>
                /// Raised after native active, finished, abandoned, maker,
                /// file-slot, and save-reset quest removal. Ending a quest into
                /// Finished raises (false, true), not a removal.
                /// </summary>
                public static event EventHandler<QuestRemovedEventArgs> QuestRemoved
                {
                    add => GameCallbackChannels.QuestRemoved.Add(value);
                    remove => GameCallbackChannels.QuestRemoved.Remove(value);
                }

                /// <summary>Raised when the tracked quest actually changes. File-slot null-to-null reset is ignored.</summary>
                public static event EventHandler<FocusedQuestChangedEventArgs> FocusedQuestChanged
                {
                    add => GameCallbackChannels.FocusedQuestChanged.Add(value);
                    remove => GameCallbackChannels.FocusedQuestChanged.Remove(value);
                }

                /// <summary>Raised when a native boolean story-flag value changes.</summary>
                public static event EventHandler<StoryFlagChangedEventArgs> StoryFlagChanged
                {
                    add => GameCallbackChannels.StoryFlagChanged.Add(value);
                    remove => GameCallbackChannels.StoryFlagChanged.Remove(value);
                }

                /// <summary>Raised when a native timeline load is a true cue/timing change.</summary>
                public static event EventHandler<BgmChangedEventArgs> BgmChanged
                {
                    add => GameCallbackChannels.BgmChanged.Add(value);
                    remove => GameCallbackChannels.BgmChanged.Remove(value);
                }

                /// <summary>
                /// Raised after native BGM starts or stops from a real
                /// controller state transition; true only while actively
                /// playing. Same-state and load-only calls do not raise.
                /// </summary>
                public static event EventHandler<BgmPlaybackChangedEventArgs> BgmPlaybackChanged
                {
                    add => GameCallbackChannels.BgmPlaybackChanged.Add(value);
                    remove => GameCallbackChannels.BgmPlaybackChanged.Remove(value);
                }

                /// <summary>
                /// Raised when the native controller accepts a real sound
                /// cue. Repeated and default-cue requests do not raise.
                /// </summary>
                public static event EventHandler<SoundPlayedEventArgs> SoundPlayed
                {
                    add => GameCallbackChannels.SoundPlayed.Add(value);
                    remove => GameCallbackChannels.SoundPlayed.Remove(value);
                }

                /// <summary>
                /// Raised after BGM or general sound volume changes; SfxVolume
                /// still combines the accepted argument with the current BGM
                /// volume at play time.
                /// </summary>
                public static event EventHandler<VolumeChangedEventArgs> VolumeChanged
                {
                    add => GameCallbackChannels.VolumeChanged.Add(value);
                    remove => GameCallbackChannels.VolumeChanged.Remove(value);
                }

                /// <summary>
                /// Raised after native ReceiverPr applies valid incoming
                /// damage. Skipped false-code, invincibility, EV.prevent_damage,
                /// and no-effective-status paths are not outcomes.
                /// </summary>
                public static event EventHandler<DamageAppliedEventArgs> DamageApplied
                {
                    add => GameCallbackChannels.DamageApplied.Add(value);
                    remove => GameCallbackChannels.DamageApplied.Remove(value);
                }

                /// <summary>Raised after native HP damage is committed.</summary>
                public static event EventHandler<HpDamageAppliedEventArgs> HpDamageApplied
                {
                    add => GameCallbackChannels.HpDamageApplied.Add(value);
                    remove => GameCallbackChannels.HpDamageApplied.Remove(value);
                }

                /// <summary>Raised after native MP-damage simulation mutates Player state.</summary>
                public static event EventHandler<MpDamageAppliedEventArgs> MpDamageApplied
                {
                    add => GameCallbackChannels.MpDamageApplied.Add(value);
                    remove => GameCallbackChannels.MpDamageApplied.Remove(value);
                }

                /// <summary>Raised after a native HP or MP recovery write.</summary>
                public static event EventHandler<RecoveryAppliedEventArgs> RecoveryApplied
                {
                    add => GameCallbackChannels.RecoveryApplied.Add(value);
                    remove => GameCallbackChannels.RecoveryApplied.Remove(value);
                }

                /// <summary>Raised after native knockback handling commits an outcome.</summary>
                public static event EventHandler<KnockbackAppliedEventArgs> KnockbackApplied
                {
                    add => GameCallbackChannels.KnockbackApplied.Add(value);
                    remove => GameCallbackChannels.KnockbackApplied.Remove(value);
                }

                /// <summary>Raised when a status entry is newly attached.</summary>
                public static event EventHandler<StatusChangedEventArgs> StatusAdded
                {
                    add => GameCallbackChannels.StatusAdded.Add(value);
                    remove => GameCallbackChannels.StatusAdded.Remove(value);
                }

                /// <summary>Raised when matching or new status parameters are reapplied.</summary>
                public static event EventHandler<StatusChangedEventArgs> StatusRefreshed
                {
                    add => GameCallbackChannels.StatusRefreshed.Add(value);
                    remove => GameCallbackChannels.StatusRefreshed.Remove(value);
                }

                /// <summary>Raised after status cleanup/death removes an entry.</summary>
                public static event EventHandler<StatusChangedEventArgs> StatusRemoved
                {
                    add => GameCallbackChannels.StatusRemoved.Add(value);
                    remove => GameCallbackChannels.StatusRemoved.Remove(value);
                }

                /// <summary>Raised after protocol normalization when native core state changes.</summary>
                public static event EventHandler<PlayerStateChangedEventArgs> PlayerStateChanged
                {
                    add => GameCallbackChannels.PlayerStateChanged.Add(value);
                    remove => GameCallbackChannels.PlayerStateChanged.Remove(value);
                }

                /// <summary>Raised once when a new Player death event starts.</summary>
                public static event EventHandler<PlayerEventArgs> PlayerDied
                {
                    add => GameCallbackChannels.PlayerDied.Add(value);
                    remove => GameCallbackChannels.PlayerDied.Remove(value);
                }

                /// <summary>Raised when Player's death handling is cancelled.</summary>
                public static event EventHandler<PlayerEventArgs> PlayerRevived
                {
                    add => GameCallbackChannels.PlayerRevived.Add(value);
                    remove => GameCallbackChannels.PlayerRevived.Remove(value);
                }

                /// <summary>Raised for observed native enemy-state transitions.</summary>
                public static event EventHandler<EnemyStateChangedEventArgs> EnemyStateChanged
                {
                    add => GameCallbackChannels.EnemyStateChanged.Add(value);
                    remove => GameCallbackChannels.EnemyStateChanged.Remove(value);
                }

                /// <summary>Raised once when an enemy actor's death begins.</summary>
                public static event EventHandler<EnemyDiedEventArgs> EnemyDied
                {
                    add => GameCallbackChannels.EnemyDied.Add(value);
                    remove => GameCallbackChannels.EnemyDied.Remove(value);
                }

                /// <summary>Raised when a started summon point receives native victory.</summary>
                public static event EventHandler<BattleWonEventArgs> BattleWon
                {
                    add => GameCallbackChannels.BattleWon.Add(value);
                    remove => GameCallbackChannels.BattleWon.Remove(value);
                }

                /// <summary>Raised after commit methods for both definite outcomes.</summary>
                public static event EventHandler<EnhancerChangedEventArgs> EnhancerChanged
                {
                    add => GameCallbackChannels.EnhancerChanged.Add(value);
                    remove => GameCallbackChannels.EnhancerChanged.Remove(value);
                }
                /// <summary>
                /// Raised after native skill state is committed and native
                /// skill-connection reset has run.
                /// </summary>
                public static event EventHandler<SkillChangedEventArgs> SkillChanged
                {
                    add => GameCallbackChannels.SkillChanged.Add(value);
                    // Skills in this class change through SkillStateWatch and reset skill
                    // connections before returning. Enhancer changes call the same reset inside
                    // Recalculate.
                    remove => GameCallbackChannels.SkillChanged.Remove(value);
                }
            }

            /// <summary>Battle-point ownership and current summon-point staging.</summary>
            public static class Battles
            {
                /// <summary>
                /// Current native summon point, or null when no instance is
                /// active. Source map and runtime/session ownership are on
                /// M2LpSummon.ev_map and M2LpSummon.Owner.
                /// </summary>
                public static M2LpSummon Current => EnemySummoner.ActiveScript?.getSummonedArea();

                /// <summary>Returns whether one point is in this API's staged set.</summary>
                public static bool IsStaged(M2LpSummon point)
                    => StagedBattleRuntime.IsStaged(point);

                /// <summary>
                /// Returns whether a summoner's currently bound point is
                /// staged; a null summoner returns false.
                /// </summary>
                public static bool IsStaged(EnemySummoner summoner)
                    => summoner != null
                        && StagedBattleRuntime.IsStaged(summoner.getSummonedArea());

                /// <summary>Enables or disables staging for one point.</summary>
                public static void SetStaged(M2LpSummon point, bool staged = true)
                {
                    // A null point throws before StagedBattleRuntime is touched. Passing false
                    // removes the point from the staged set.
                    if (point == null) throw new ArgumentNullException("point");
                    StagedBattleRuntime.Set(point, staged);
                }

                /// <summary>
                /// Returns whether one point is flagged for silent victory.
                /// A staged point ignores this flag.
                /// </summary>
                public static bool IsQuietVictory(M2LpSummon point)
                    => StagedBattleRuntime.IsQuiet(point);

                /// <summary>Enables or disables silent victory for one point.</summary>
                public static void SetQuietVictory(
                    M2LpSummon point,
                    bool quiet = true)
                {
                    // Quiet victory is stored separately from staging. A staged point ignores the
                    // quiet flag, so setting both leaves the staging behaviour in force.
                    if (point == null) throw new ArgumentNullException("point");
                    StagedBattleRuntime.SetQuiet(point, quiet);
                }

                /// <summary>
                /// Opens a point's native summoner while keeping runtime and
                /// session ownership, or returns false without altering the
                /// existing battle.
                /// </summary>
                public static bool Open(
                    M2LpSummon point, bool spawnEnemies = true)
                {
                    if (point == null) throw new ArgumentNullException("point");
                    // Refuses without side effects when no world is active, when a summoner is
                    // already running (only one at a time), or when the point has no reader.
                    if (!GameSessionRuntime.IsWorldActive
                        || EnemySummoner.ActiveScript != null
                        || point.Reader == null)
                    {
                        return false;
                    }
                    // Declining to spawn enemies marks the point as staged before opening. The
                    // mark is not cleared here afterwards, even if the summoner does not become
                    // active.
                    if (!spawnEnemies) StagedBattleRuntime.Set(point, true);
                    // Clears type_no_effect before opening, and the change stays on the point
                    // after the call.
                    point.type_no_effect = false;
                    point.openSummoner(null, null, false);
                    // Success is judged from the point's reader after openSummoner, not from any
                    // return value of the open call.
                    return point.Reader.isActive();
                }

                /// <summary>
                /// Closes the active native summoner, returning false when no
                /// instance exists.
                /// </summary>
                public static bool Close()
                {
                    // Only the single active summoner can be closed. It is asked to close with
                    // true and false, and true is returned without checking that it actually
                    // closed.
                    EnemySummoner summoner = EnemySummoner.ActiveScript;
                    if (summoner == null) return false;
                    summoner.close(true, false);
                    return true;
                }
            }

            /// <summary>Native enhancer catalog and equipment state.</summary>
            public static class Enhancers
            {
                /// <summary>
                /// Hidden native item that determines the total enhancer-slot
                /// capacity. Its count may be negative as well as positive.
                /// </summary>
                const string SlotItemKey = "enhancer_slot";

                /// <summary>
                /// Native enhancer registry by key; null when the registry is
                /// absent or the key is unknown/null/empty.
                /// </summary>
                public static ENHA.Enhancer Find(string enhancerKey)
                {
                    // Unknown keys still go to ENHA.Get, so whether they give null is decided by
                    // that registry.
                    if (!string.IsNullOrEmpty(enhancerKey) && ENHA.AEh != null)
                    {
                        return ENHA.Get(enhancerKey);
                    }
                    return null;
                }

                /// <summary>
                /// Snapshot of every native enhancer in registry order.
                /// Modifying the returned list does not affect the game.
                /// </summary>
                public static IReadOnlyList<ENHA.Enhancer> GetAll()
                {
                    // ToArray copies the list, so later changes to the native registry do not show
                    // up in the returned snapshot.
                    List<ENHA.Enhancer> all = ENHA.AEh;
                    return all != null
                        ? all.ToArray()
                        : Array.Empty<ENHA.Enhancer>();
                }

                /// <summary>
                /// Native inventory item for the enhancer's fixed
                /// "Enhancer_" + key convention, or null when absent or
                /// unavailable.
                /// </summary>
                public static GameItem GetItem(ENHA.Enhancer enhancer)
                    => Items.Find("Enhancer_" + Require(enhancer).key);

                /// <summary>
                /// Current total enhancer-slot count from the hidden item and
                /// Precious storage, including negative totals. Zero means
                /// storage, the hidden item, or either value is unavailable.
                /// </summary>
                public static int SlotCapacity
                {
                    get
                    {
                        // Capacity is the count of the hidden slot item in Precious storage, read
                        // with -1 as the second argument to getCount. A missing storage or a
                        // missing slot item gives 0.
                        ItemStorage storage = GameBinding.PreciousStorage;
                        GameItem slot = Items.Find(SlotItemKey);
                        return storage == null || slot == null
                            ? 0
                            : storage.getCount(slot, -1);
                    }
                }

                /// <summary>
                /// Slot cost reserved by all native-active enhancers.
                /// Obtained-but-inactive enhancers do not contribute.
                /// </summary>
                public static int UsedSlots
                {
                    get
                    {
                        // Without enhancer storage or the registry, no slots are counted as used.
                        ItemStorage storage = GameBinding.EnhancerStorage;
                        if (storage == null || ENHA.AEh == null)
                        {
                            return 0;
                        }
                        int used = 0;
                        // Only entries whose top grade has the value-2 bit set add their registry
                        // cost, and keys the registry does not know add 0. For example, active
                        // costs 2 and 3 plus an inactive cost 4 give 5.
                        foreach (var entry in storage.getWholeInfoDictionary())
                        {
                            if (entry.Value != null
                                && IsActiveGrade(entry.Value.top_grade))
                            {
                                used += ENHA.Get(entry.Key)?.cost ?? 0;
                            }
                        }
                        return used;
                    }
                }

                /// <summary>
                /// SlotCapacity minus UsedSlots, clamped at zero; activation
                /// methods separately permit exact use of the full capacity.
                /// </summary>
                public static int RemainingSlots
                    => System.Math.Max(0, SlotCapacity - UsedSlots);

                /// <summary>Reports whether the enhancer's fixed native item is obtained.</summary>
                public static bool IsObtained(ENHA.Enhancer enhancer)
                    => ObtainInfoOf(Require(enhancer)) != null;

                /// <summary>
                /// Reports the obtained fact together with native equip bit 1;
                /// capacity is deliberately excluded from this answer.
                /// </summary>
                public static bool IsActive(ENHA.Enhancer enhancer)
                {
                    // An enhancer counts as active only if it is both obtained and has the value-2
                    // bit set. Capacity is never checked here.
                    ItemStorage.ObtainInfo info = ObtainInfoOf(Require(enhancer));
                    return info != null && IsActiveGrade(info.top_grade);
                }

                /// <summary>
                /// Checks preconditions in precedence order without mutation:
                /// repository, storage, obtained, active, map/display reject
                /// state, then exact cost versus remaining slots.
                /// </summary>
                public static GameEnhancerActivationStatus GetActivationStatus(
                    ENHA.Enhancer enhancer)
                {
                    // A null enhancer throws before any storage check, so null never turns into a
                    // status value.
                    Require(enhancer);
                    if (GameBinding.EnhancerStorage == null)
                    {
                        return GameEnhancerActivationStatus.StorageUnavailable;
                    }
                    ItemStorage.ObtainInfo info = ObtainInfoOf(enhancer);
                    if (info == null)
                    {
                        return GameEnhancerActivationStatus.NotObtained;
                    }
                    // Active outranks the battle-border check, so an active enhancer reports
                    // Active even while a border battle is running. SetActive checks the border
                    // itself when deactivating.
                    if (IsActiveGrade(info.top_grade))
                    {
                        return GameEnhancerActivationStatus.Active;
                    }
                    if (EnemySummoner.isActiveBorder())
                    {
                        return GameEnhancerActivationStatus.RejectedByState;
                    }
                    // Cost equal to the remaining slots is allowed. For example, with 3 slots
                    // left, cost 3 gives Inactive (ready to activate) and cost 4 gives
                    // NotEnoughSlots.
                    return enhancer.cost > RemainingSlots
                        ? GameEnhancerActivationStatus.NotEnoughSlots
                        : GameEnhancerActivationStatus.Inactive;
                }

                /// <summary>
                /// Adds one already-eligible enhancer item, which is initially
                /// inactive. Returns false if already obtained or the item/
                /// manager is unavailable. Set notify only for grant UI.
                /// </summary>
                public static bool Obtain(ENHA.Enhancer enhancer,
                                          bool notify = false)
                {
                    // IsObtained calls Require, so a null enhancer throws here. An enhancer that
                    // is already obtained returns false without a second grant.
                    if (IsObtained(enhancer))
                    {
                        return false;
                    }
                    GameItem item = GetItem(enhancer);
                    NelItemManager items = GameBinding.ItemManager;
                    if (item == null || items == null)
                    {
                        return false;
                    }
                    // The watch Enter and Exit pair brackets the native item grant. The finally
                    // block runs Exit even if getItem throws.
                    EnhancerStateWatch.Instance.Enter();
                    try
                    {
                        // Grants one item with 0 as the third argument. The notify flag is passed
                        // as given.
                        items.getItem(item, 1, 0, notify);
                    }
                    finally
                    {
                        EnhancerStateWatch.Instance.Exit();
                    }
                    // The result is read again from storage rather than assumed from the grant
                    // call.
                    return IsObtained(enhancer);
                }

                /// <summary>
                /// Removes one obtained enhancer, first clearing native
                /// active bit 1 and recalculating when it was active.
                /// Returns true only after the obtained state is absent.
                /// </summary>
                public static bool Revoke(ENHA.Enhancer enhancer)
                {
                    if (!IsObtained(enhancer))
                    {
                        return false;
                    }
                    ItemStorage storage = GameBinding.EnhancerStorage;
                    GameItem item = GetItem(enhancer);
                    if (storage == null || item == null)
                    {
                        return false;
                    }
                    EnhancerStateWatch.Instance.Enter();
                    try
                    {
                        // An active enhancer has its value-2 bit cleared before the item is
                        // reduced. If that write fails, the method returns false with the item
                        // still held, and the finally still runs Exit.
                        if (IsActive(enhancer) && !WriteActiveGrade(enhancer, false))
                        {
                            return false;
                        }
                        // Removes one item and then recalculates. Recalculate's own result is not
                        // checked; success is judged from the obtained state afterwards.
                        storage.Reduce(item, 1);
                        Recalculate();
                    }
                    finally
                    {
                        EnhancerStateWatch.Instance.Exit();
                    }
                    return !IsObtained(enhancer);
                }

                /// <summary>
                /// Sets native equip bit 1, which fineEnhancerStorage and
                /// GetStaminaPlusPointFromEnhancer both use; the main
                /// precious item count and hidden total slot item are
                /// untouched. Activation first verifies all preconditions
                /// and exact remaining capacity. RecalculateStatus is not a
                /// permission to bypass this guard, so stale capacity need
                /// not be corrected. All phase-one guards run first; rapid
                /// opposite APIs then use the ordinary native barrier.
                /// </summary>
                public static GameEnhancerActivationStatus SetActive(
                    ENHA.Enhancer enhancer,
                    bool active)
                {
                    // One status lookup serves both directions. Activating goes ahead only from
                    // Inactive, so NotObtained, NotEnoughSlots, RejectedByState and similar
                    // statuses come back unchanged.
                    GameEnhancerActivationStatus status = GetActivationStatus(enhancer);
                    if (active && status != GameEnhancerActivationStatus.Inactive)
                    {
                        return status;
                    }
                    if (!active)
                    {
                        // Deactivating goes ahead only from Active. Any other status, Inactive
                        // included, comes back unchanged with no write.
                        if (status != GameEnhancerActivationStatus.Active)
                        {
                            return status;
                        }
                        // Clear-guard has lower precedence than Active.
                        if (EnemySummoner.isActiveBorder())
                        {
                            return GameEnhancerActivationStatus.RejectedByState;
                        }
                    }
                    EnhancerStateWatch.Instance.Enter();
                    try
                    {
                        // The || short-circuit skips Recalculate when the grade write fails.
                        // Either failure returns Failed, and the finally still runs Exit.
                        if (!WriteActiveGrade(enhancer, active) || !Recalculate())
                        {
                            return GameEnhancerActivationStatus.Failed;
                        }
                    }
                    finally
                    {
                        EnhancerStateWatch.Instance.Exit();
                    }
                    // The final status is read back from storage, so it reflects what the native
                    // recalculation left in place.
                    return IsActive(enhancer)
                        ? GameEnhancerActivationStatus.Active
                        : GameEnhancerActivationStatus.Inactive;
                }

                static ENHA.Enhancer Require(ENHA.Enhancer enhancer)
                    => enhancer
                        ?? throw new ArgumentNullException("enhancer");

                /// <summary>
                /// Tests the value-2 bit only. For example, a grade of 3 or 2 is active, and a
                /// grade of 1 or 0 is not.
                /// </summary>
                static bool IsActiveGrade(int grade)
                    => (grade & 2) == 2;

                static ItemStorage.ObtainInfo ObtainInfoOf(ENHA.Enhancer enhancer)
                {
                    ItemStorage storage = GameBinding.EnhancerStorage;
                    // Uses the same "Enhancer_" plus key item name as GetItem, but without
                    // Require; callers have already checked for null.
                    GameItem item = Items.Find("Enhancer_" + enhancer.key);
                    return storage != null && item != null
                        ? storage.getInfo(item)
                        : null;
                }

                static bool WriteActiveGrade(
                    ENHA.Enhancer enhancer, bool active)
                {
                    ItemStorage.ObtainInfo info = ObtainInfoOf(enhancer);
                    if (info == null)
                    {
                        return false;
                    }
                    // Only the value-1 bit is kept, and every higher bit is dropped. For example,
                    // a top grade of 7 becomes 3 when activating and 1 when deactivating. The
                    // second argument to changeGradeForPrecious is always 1.
                    int preservedBits = info.top_grade & 1;
                    info.changeGradeForPrecious(
                        active
                            ? preservedBits | 2
                            : preservedBits,
                        1);
                    return true;
                }

                static bool Recalculate()
                {
                    ItemStorage precious = GameBinding.PreciousStorage;
                    ItemStorage enhancers = GameBinding.EnhancerStorage;
                    // Both storages are needed. When either is missing nothing is recalculated,
                    // and SetActive reports Failed.
                    if (precious == null || enhancers == null)
                    {
                        return false;
                    }
                    // The enhancer storage is applied to Precious storage first, and the
                    // skill-connection reset runs afterwards.
                    ENHA.fineEnhancerStorage(precious, enhancers);
                    M2PrSkill.resetSkillConnectionWhole(false);
                    return true;
                }
            }

            /// <summary>Native save writing and explicit save scheduling.</summary>
            public static class Save
            {
                /// <summary>Request any native autosave mode in the current world.</summary>
                public static bool RequestAutosave(GameAutosaveMode mode = GameAutosaveMode.Normal)
                {
                    // Rejects values that name no GameAutosaveMode member before looking at the
                    // world.
                    if (!Enum.IsDefined(typeof(GameAutosaveMode), mode))
                    {
                        throw new ArgumentException(
                            string.Format("Unknown autosave mode: {0}.", mode), "mode");
                    }
                    NelM2DBase runtime = GameBinding.NelM2D;
                    // The mode becomes two native flags: Bench gives (true, false), Force gives
                    // (false, true) and Normal gives (false, false). Success means autoSave
                    // returned a non-null result.
                    return runtime != null && COOK.autoSave(
                        runtime, mode == GameAutosaveMode.Bench,
                        mode == GameAutosaveMode.Force) != null;
                }
            }

            /// <summary>Native store registry access.</summary>
            public static class Stores
            {
                /// <summary>
                /// Store manager for a native place key; null for empty input
                /// or an unknown store.
                /// </summary>
                public static StoreManager Find(string storeKey)
                {
                    // Empty keys give null without a registry call. Other keys go to
                    // StoreManager.Get with true as its second argument.
                    return string.IsNullOrEmpty(storeKey)
                        ? null
                        : StoreManager.Get(storeKey, true);
                }
            }

            /// <summary>
            /// Native story/progress values backed by the base game's flag and
            /// counter dictionaries. Each method checks membership, but at the
            /// public API boundary any key, value, or counter name is accepted.
            /// Reads require GF initialization; story flags additionally
            /// require a save slot.
            /// </summary>
            public static class Progress
            {
                /// <summary>True after the native GF dictionaries are initialized.</summary>
                public static bool IsReady => GF.initted;

                /// <summary>True when the key is a registered native boolean flag.</summary>
                public static bool IsFlagDefined(string key)
                {
                    // Membership is tested in the native named-flag dictionary, and readiness is
                    // not checked here.
                    return !string.IsNullOrEmpty(key)
                        && GF.Onamed_b.ContainsKey(key);
                }

                /// <summary>
                /// Current boolean flag value; undefined key, cleared, or
                /// unready state reads as false.
                /// </summary>
                public static bool GetFlag(string key)
                {
                    // Definition is tested before readiness, and the native read happens only when
                    // both hold. A defined flag therefore still reads false before GF is
                    // initialized.
                    return IsFlagDefined(key) && IsReady && GF.getB(key);
                }

                /// <summary>
                /// Sets an existing public boolean flag. Unknown keys, empty
                /// keys, and an unready GF return false.
                /// </summary>
                public static bool SetFlag(string key, bool value)
                {
                    // The value is written only if the key is defined and GF is ready. Run turns
                    // the void write into true so it can end the && chain.
                    return IsFlagDefined(key) && IsReady
                        && Run(() => GF.setB(key, value));
                }

                /// <summary>True when the key is registered in native GF counters.</summary>
                public static bool IsCounterDefined(string key)
                {
                    // Counters are looked up in their own dictionary, separate from the boolean
                    // flags, so a flag key is not a counter key.
                    return !string.IsNullOrEmpty(key)
                        && GF.Onamed_c.ContainsKey(key);
                }

                /// <summary>Current counter value; undefined/unready state reads as zero.</summary>
                public static uint GetCounter(string key)
                {
                    // An undefined key or an unready GF gives 0, which cannot be told apart from a
                    // counter that really holds 0.
                    return !IsCounterDefined(key) || !IsReady
                        ? 0u
                        : GF.getC(key);
                }

                /// <summary>
                /// Sets an existing public counter. Unknown keys, empty keys,
                /// and an unready GF return false and ignore the value.
                /// </summary>
                public static bool SetCounter(string key, uint value)
                {
                    // Like SetFlag, this writes only when the key is defined and GF is ready. It
                    // returns true without reading the value back.
                    return IsCounterDefined(key) && IsReady
                        && Run(() => GF.setC(key, value));
                }

                /// <summary>
                /// Current story flag from the live COOK save cache; empty keys
                /// and missing/unloaded storage read as zero.
                /// </summary>
                public static int GetStoryFlag(string key)
                {
                    // Only an empty key or a missing cache is checked. A non-empty key that was
                    // never set is read through COOK.getSF as it stands.
                    return string.IsNullOrEmpty(key) || COOK.Osf == null
                        ? 0
                        : COOK.getSF(key);
                }

                /// <summary>
                /// Sets any byte flag in the current save cache; missing or
                /// unloaded storage returns false, and values outside PData's
                /// 0-255 byte range throw.
                /// </summary>
                public static bool SetStoryFlag(string key, int value)
                {
                    // The range check runs before the key and cache checks, so 256 or -1 throws
                    // even when no save is loaded. 0 and 255 are both accepted.
                    if (value < 0 || value > 255)
                    {
                        throw new ArgumentOutOfRangeException(
                            "value", value,
                            "Story flags are stored as bytes; the value must be 0 to 255.");
                    }
                    // Unlike SetFlag and SetCounter, no registry membership is required here; any
                    // non-empty key is written while the cache exists.
                    return !string.IsNullOrEmpty(key) && COOK.Osf != null
                        && Run(() => COOK.setSF(key, value));
                }

                /// <summary>
                /// Restores EBGSaveData.pr_v_ba0 for subsequent reads/writes.
                /// The value must be nonnegative; an unready GF returns false.
                /// </summary>
                public static bool SetMainProgress(int value)
                {
                    // A negative value returns false instead of throwing, unlike SetStoryFlag's
                    // range check. The native write is given false as its second argument.
                    return value >= 0 && IsReady
                        && Run(() => GF.setPVV(value, false));
                }

                static bool Run(Action write)
                {
                    // Always returns true once the write has run. Any exception from the write
                    // passes straight to the caller.
                    write();
                    return true;
                }
            }

            /// <summary>
            /// Native skill registry, obtain, enabled, and manipulation state;
            /// each state-changing method resets skill connections and returns
            /// whether this call actually changed something. IsObtained treats
            /// first_visible as obtained, including the Drag default.
            /// </summary>
            public static class Skills
            {
                /// <summary>
                /// Caps the count of exposed manipulation options at 6, because the option index is
                /// at most 5. For example, a manip_max of 9 gives a count of 6.
                /// </summary>
                const int LastPersistedManipulationOption = 5;

                /// <summary>
                /// Native skill registry by key; null when the registry is absent.
                /// </summary>
                public static PrSkill Find(string skillKey)
                {
                    // The dictionary is checked before Get. Unknown keys still go to
                    // SkillManager.Get, which decides what they return.
                    return !string.IsNullOrEmpty(skillKey)
                        && SkillManager.getSkillDictionary() != null
                        ? SkillManager.Get(skillKey)
                        : null;
                }

                /// <summary>
                /// Snapshot of all native skills; modifying it does not affect
                /// the game.
                /// </summary>
                public static IReadOnlyList<PrSkill> GetAll()
                {
                    // A missing registry gives an empty array rather than null.
                    NDic<PrSkill> registry = SkillManager.getSkillDictionary();
                    if (registry == null)
                    {
                        return Array.Empty<PrSkill>();
                    }
                    List<PrSkill> skills = new List<PrSkill>();
                    // Null entries are skipped, and a new list is built on every call, so the
                    // result does not track the live registry.
                    foreach (var entry in registry)
                    {
                        if (entry.Value != null)
                        {
                            skills.Add(entry.Value);
                        }
                    }
                    return skills;
                }

                /// <summary>True when the skill has native visible or first-use display state.</summary>
                public static bool IsObtained(PrSkill skill)
                {
                    Require(skill);
                    // Require throws on null, and every public skill method that reads state goes
                    // through here or through GetManipulationCount.
                    return skill.visible || skill.first_visible;
                }

                /// <summary>
                /// Current configurable entry count. Zero means manipulation is
                /// disabled or this native variant has no manipulation values.
                /// </summary>
                public static int GetManipulationCount(PrSkill skill)
                {
                    Require(skill);
                    // A manip_max of 0 or 1 gives 0 options. Otherwise the value is capped: 4
                    // gives 4, and anything above 6 gives 6.
                    return skill.manip_max > 1
                        ? System.Math.Min(
                            (int)skill.manip_max,
                            LastPersistedManipulationOption + 1)
                        : 0;
                }

                /// <summary>
                /// Displays an undisplayed native skill, or re-enables an
                /// already-displayed disabled one; unobtained and obtained-but-
                /// disabled skills are therefore distinct. Returns false when
                /// the request would not change obtained or enabled state.
                /// </summary>
                public static bool Obtain(PrSkill skill, bool enable = true)
                {
                    // The state is recorded before any write so the result can compare before and
                    // after. IsObtained also throws on a null skill before skill.enabled is read.
                    bool wasObtained = IsObtained(skill);
                    bool wasEnabled = skill.enabled;
                    // An obtained skill with enable false, or one already enabled, is left as it
                    // is and returns false.
                    if (wasObtained && (!enable || wasEnabled))
                    {
                        return false;
                    }
                    SkillStateWatch.Instance.Enter();
                    try
                    {
                        if (!wasObtained)
                        {
                            // An unobtained skill goes through the native Obtain with the inverted
                            // enable flag, so enable true passes false.
                            skill.Obtain(!enable);
                        }
                        else
                        {
                            // An already displayed but disabled skill is only re-enabled, and
                            // ApplyEnabled fills in default manipulation bits if none are set.
                            ApplyEnabled(skill, true);
                        }
                        M2PrSkill.resetSkillConnectionWhole(false);
                    }
                    finally
                    {
                        SkillStateWatch.Instance.Exit();
                    }
                    // Reports true if either the obtained state or the enabled state differs from
                    // the values recorded at the start.
                    return IsObtained(skill) != wasObtained
                        || skill.enabled != wasEnabled;
                }

                /// <summary>
                /// Revokes native display/enabled state, making
                /// IsObtained false. Returns false when not obtained or when
                /// first-display state cannot be released.
                /// </summary>
                public static bool Revoke(PrSkill skill)
                {
                    // A skill that is first_visible always counts as obtained, and this method
                    // cannot release it, so it returns false.
                    if (!IsObtained(skill) || skill.first_visible)
                    {
                        return false;
                    }
                    SkillStateWatch.Instance.Enter();
                    try
                    {
                        // The native release runs before the connection reset. Success is judged
                        // by IsObtained afterwards, not assumed.
                        skill.ReleaseObtain();
                        M2PrSkill.resetSkillConnectionWhole(false);
                    }
                    finally
                    {
                        SkillStateWatch.Instance.Exit();
                    }
                    return !IsObtained(skill);
                }

                /// <summary>
                /// Sets skill enablement; an obtained but undisplayed default
                /// skill can become enabled here without changing IsObtained,
                /// and Drag remains non-user-disableable. Disabling preserves
                /// manipulation bits for a later enable. A native Enemy or
                /// Sequence block returns false before mutation/reset.
                /// </summary>
                public static bool SetEnabled(PrSkill skill, bool enabled)
                {
                    // Refuses an unobtained skill, no change in state, an attempt to disable an
                    // always_enable skill, or a blocked game handle. In all these cases it returns
                    // before the watch or reset runs.
                    if (!IsObtained(skill) || skill.enabled == enabled
                        || (!enabled && skill.always_enable)
                        || IsEditingBlocked())
                    {
                        return false;
                    }
                    SkillStateWatch.Instance.Enter();
                    try
                    {
                        ApplyEnabled(skill, enabled);
                        M2PrSkill.resetSkillConnectionWhole(false);
                    }
                    finally
                    {
                        SkillStateWatch.Instance.Exit();
                    }
                    return true;
                }

                /// <summary>
                /// Toggles a configurable manipulation-bit option. On
                /// non-multi skills, enabling a different option moves the
                /// sole enabled bit here. No-op paths are the bits that do
                /// not change, including disabling the last enabled option.
                /// </summary>
                public static bool SetManipulationEnabled(
                    PrSkill skill,
                    int option,
                    bool enabled)
                {
                    // The option range is checked before the obtained and enabled checks, so a bad
                    // option index throws even for a disabled or unobtained skill. A count of 0
                    // makes every index throw.
                    int count = GetManipulationCount(skill);
                    if (option < 0 || option >= count)
                    {
                        throw new ArgumentOutOfRangeException(
                            "option", option,
                            string.Format(
                                "This skill has {0} configurable manipulation option(s).",
                                count));
                    }
                    // A valid option on an unobtained or disabled skill, or while editing is
                    // blocked, returns false without writing.
                    if (!IsObtained(skill) || !skill.enabled
                        || IsEditingBlocked())
                    {
                        return false;
                    }
                    // Options start at the value-2 bit, and the value-1 bit is never an option.
                    // For example, option 0 is 2 and option 5 is 64.
                    int bit = 2 << option;
                    byte current = skill.manip_bits;
                    byte next;
                    if (enabled)
                    {
                        // A multi skill keeps its current bits. A non-multi skill keeps only the
                        // value-1 bit, which moves the single choice. For example, a current value
                        // of 0x05 with option 0 becomes 0x03.
                        next = (byte)((skill.manip_multi ? current : current & 0x1) | bit);
                    }
                    else
                    {
                        // Clearing a bit that is not set, or the last remaining option bit, is
                        // refused. For example, 0x06 clearing option 0 leaves 0x04, but 0x03
                        // clearing option 0 would leave no option bit and returns false.
                        if ((current & bit) == 0
                            || (current & 0xfe & ~bit) == 0)
                        {
                            return false;
                        }
                        next = (byte)(current & ~bit);
                    }
                    // Catches enabling a bit that is already the only one set, so nothing is
                    // written or reset.
                    if (next == current)
                    {
                        return false;
                    }
                    SkillStateWatch.Instance.Enter();
                    try
                    {
                        // Writes the new bits directly, then resets connections inside the same
                        // watch bracket.
                        skill.manip_bits = next;
                        M2PrSkill.resetSkillConnectionWhole(false);
                    }
                    finally
                    {
                        SkillStateWatch.Instance.Exit();
                    }
                    return true;
                }

                static void Require(PrSkill skill)
                {
                    if (skill == null)
                    {
                        throw new ArgumentNullException("skill");
                    }
                }

                static void ApplyEnabled(PrSkill skill, bool enabled)
                {
                    skill.enabled = enabled;
                    // Bits are filled in only when enabling a multi-option skill that has no
                    // option bit set. Disabling leaves the bits as they are for a later enable.
                    if (enabled
                        && skill.manip_max > 1
                        && (skill.manip_bits & 0xfe) == 0)
                    {
                        byte defaults = (byte)(skill.manip_default_bits & 0xfe);
                        // The default option bits are used with the value-1 bit masked out. If
                        // none remain, option 0 (0x2) is set, so a default value of 0x01 gives
                        // 0x2.
                        skill.manip_bits |= defaults != 0 ? defaults : (byte)0x2;
                    }
                }

                static bool IsEditingBlocked()
                {
                    // Used by SetEnabled and SetManipulationEnabled. Obtain and Revoke do not
                    // check it.
                    return EV.isStoppingGameHandle();
                }
            }
        }
    }
}
