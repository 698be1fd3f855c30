/*
 * Runs the temporary-world lifecycle around game setup. It marks the game-scene initialization
 * window and lets TemporaryWorldRuntime set the first map after a new game. While a temporary
 * world is active, canSave reports false and manual saves and autosaves are skipped. The world
 * ends when the game scene is destroyed.
 */
using System;
using CradleLoader.API;
using HarmonyLib;
using nel;
using XX;

namespace CradleLoader.API.Patch;

[HarmonyPatch(typeof(COOK), nameof(COOK.initGameScene), typeof(NelM2DBase))]
static class Patch_CookTemporaryGameInitialization
{
	static void Prefix() => TemporaryWorldRuntime.BeginGameInitialization();
	/// <summary>
	/// As a finalizer, this closes the initialization window even if initGameScene throws.
	/// </summary>
	static void Finalizer() => TemporaryWorldRuntime.EndGameInitialization();
}

[HarmonyPatch(typeof(COOK), nameof(COOK.newGame), typeof(NelM2DBase), typeof(Boolean))]
static class Patch_CookTemporaryFirstMap
{
	static void Postfix(NelM2DBase __0) => TemporaryWorldRuntime.ApplyFirstMap(__0);
}

[HarmonyPatch(typeof(COOK), nameof(COOK.canSave))]
static class Patch_CookCanSaveTemporary
{
	static Boolean Prefix(ref Boolean __result)
	{
		if (!TemporaryWorldRuntime.IsActive) return true;
		__result = false;
		return false;
	}
}

[HarmonyPatch(typeof(COOK), nameof(COOK.createNewSave), typeof(SVD.sFile), typeof(NelM2DBase), typeof(Boolean))]
static class Patch_CookTemporaryManualSave
{
	static Boolean Prefix() => !TemporaryWorldRuntime.IsActive;
}

[HarmonyPatch(typeof(COOK), nameof(COOK.autoSave), typeof(NelM2DBase), typeof(Boolean), typeof(Boolean))]
static class Patch_CookTemporaryAutosave
{
	static Boolean Prefix(ref UILogRow __result)
	{
		if (!TemporaryWorldRuntime.IsActive) return true;
		// Postfixes still run when this prefix skips the method, so the autosave callback sees a
		// null row and reports a failed autosave.
		__result = null;
		return false;
	}
}

[HarmonyPatch(typeof(SceneGame), "OnDestroy")]
static class Patch_SceneGameTemporaryWorldEnd
{
	static void Finalizer() => TemporaryWorldRuntime.End();
}
