/*
 * Starts a new game from the title menu, optionally at a chosen first map, and later quits back to
 * the title. TryStart records the title and the key. TitleFrame abandons the attempt if the title
 * changes or leaves its waiting state. ApplyFirstMap acts only between BeginGameInitialization and
 * EndGameInitialization, and WorldStarted marks the world started unless it came from a save. Pump
 * then calls quitGame once a return is requested, and End resets every field whenever an attempt
 * fails or stops.
 */
using UnityEngine;
using nel;
using nel.title;

namespace CradleLoader.API
{
    internal static class TemporaryWorldRuntime
    {
        private static SceneTitleTemp startingTitle;
        private static string firstMap;
        private static int readySince = -1;
        private static bool started;
        private static bool returnRequested;
        private static bool initializingGame;

        internal static bool IsActive => started || startingTitle != null;

        internal static bool TryStart(string mapKey)
        {
            // A null key is allowed and keeps the game's own first map, since ApplyFirstMap skips
            // a null firstMap; only a non-null blank key is rejected.
            if (mapKey != null && string.IsNullOrWhiteSpace(mapKey))
                throw new System.ArgumentException("Map key cannot be blank.", nameof(mapKey));
            SceneTitleTemp title = CLAPI.MainMenu.Current;
            if (IsActive || GameSessionRuntime.IsWorldActive || title == null ||
                title.state >= 0 && title.state < SceneTitleTemp.STATE.TITLE || title.state == SceneTitleTemp.STATE.LOADING_GAME ||
                title.state == SceneTitleTemp.STATE.WAIT_FOR_START_GAME_DESTROY)
                return false;
            // Stored before StartGame so that IsActive is already true for any hook reached during
            // that call.
            startingTitle = title;
            firstMap = mapKey;
            try
            {
                // Older games freed the logo in an async callback; menu entry must not depend on it.
                if (title.MdLogo == null) title.initTitleLogo();
                COOK.clear(false);
                // StartGame can finish synchronously enough for the launcher to be restored in the same call.
                if (CLAPI.MainMenu.StartGame()) return true;
            }
            catch { End(); throw; }
            // Returning here lets the game open ASyncLoader and switch to LOADING_GAME.
            if (title.state == SceneTitleTemp.STATE.WAIT_FOR_START_GAME_DESTROY)
                return true;
            End();  // Vanilla declined to begin loading.
            return false;
        }

        internal static void TitleFrame(SceneTitleTemp title)
        { if (IsActive && (title != startingTitle || title.state != SceneTitleTemp.STATE.WAIT_FOR_START_GAME_DESTROY)) End(); }
        internal static void BeginGameInitialization()
        { initializingGame = IsActive && !started; }
        internal static void EndGameInitialization()
        { initializingGame = false; }

        internal static void ApplyFirstMap(NelM2DBase game)
        {
            if (!initializingGame || game == null || firstMap == null) return;
            if (game.getMapObject()?.Get(firstMap) != null) COOK.first_map_key = firstMap;
            else
            {
                // An unknown key is reported instead of thrown, the default first map stays, and a
                // return is queued so Pump sends the player back once the world is ready.
                CLAPI.Errors.Report(new System.ArgumentException($"No such map: {firstMap}"), "starting a temporary world");
                firstMap = null;
                returnRequested = true;
            }
        }

        internal static void WorldStarted(bool fromSave)
        {
            if (!IsActive) return;
            // Loading a save ends temporary mode entirely, so Pump never quits that world.
            if (fromSave) End(); else started = true;
        }

        internal static bool RequestReturn()
        {
            if (!IsActive) return false;
            returnRequested = true;
            return true;
        }

        internal static void Pump(NelM2DBase game, bool mapReady)
        {
            if (!started) return;
            // Any unready frame restarts the count, so the 30 frames must be consecutive: a map
            // ready from frame 100 is quit at frame 130 at the earliest.
            if (!mapReady) { readySince = -1; return; }
            if (readySince < 0) readySince = Time.frameCount;
            if (!returnRequested || Time.frameCount - readySince < 30) return;
            // Cleared before quitGame so the quit is requested only once.
            returnRequested = false;
            game.quitGame("SceneTitle");
        }

        internal static void End()
        {
            startingTitle = null;
            firstMap = null;
            started = false;
            returnRequested = false;
            initializingGame = false;
            readySince = -1;
        }
    }
}
