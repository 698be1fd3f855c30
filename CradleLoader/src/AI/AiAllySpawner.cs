/*
 * Spawns a game enemy as an allied actor in two phases. PrepareResources asks NDAT for the enemy's
 * resources while the Harmony postfix on loadMaterialPxl feeds every requested PxlCharacter into
 * the shared capturing list, then reads that list for errors or unfinished loads. Spawn checks the
 * map, enemy id and faction, and refuses unless the resources are Ready, so callers must repeat
 * Prepare until it returns true. It then creates the enemy under a unique key and hands it to
 * Setup for placement, faction, tint, aura, registration and an optional behavior. A failure after
 * creation runs Discard, and every error is reported and turned into a null result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using HarmonyLib;
using m2d;
using nel;
using PixelLiner;
using UnityEngine;
using XX;

namespace CradleLoader.AI
{
    using static CLAPI;

    /// <summary>
    /// Creates a Nel enemy from the game's own data and registers it as an ally.
    /// </summary>
    internal static class AiAllySpawner
    {
        /// <summary>
        /// Shared counter for ally keys. Interlocked.Increment keeps the numbers unique across
        /// concurrent spawns, and the first spawn gets 1.
        /// </summary>
        private static long nextKey;

        /// <summary>
        /// The states of the enemy's resources.
        /// </summary>
        internal enum ResourceState
        {
            /// <summary>
            /// Ready means every captured resource finished loading. Loading also covers having no
            /// current Nel map. Failed means a captured character was null or reported an error.
            /// </summary>
            Ready,
            Loading,
            Failed
        }

        /// <summary>
        /// The resources requested while the ally is loaded, or <c>null</c> when nothing is
        /// being watched.
        /// </summary>
        private static List<PxlCharacter> capturing;

        /// <summary>
        /// Collects the resources of the ally being loaded. Called from the postfix of
        /// <c>M2DBase.loadMaterialPxl</c>.
        /// </summary>
        internal static void OnPxlRequested(PxlCharacter pc)
        {
            // Requests made outside PrepareResources are ignored, because capturing is non-null
            // only while NDAT.getResources runs.
            capturing?.Add(pc);
        }

        /// <summary>
        /// Requests the resources of the enemy so a later spawn can succeed.
        /// </summary>
        internal static bool Prepare(string enemyId)
        {
            // Loading and Failed both give false, so a caller cannot tell them apart. An unknown
            // id still throws out of PrepareResources.
            return PrepareResources(enemyId) == ResourceState.Ready;
        }

        /// <summary>
        /// Requests the resources of the enemy and returns the state they are in.
        /// </summary>
        private static ResourceState PrepareResources(string enemyId)
        {
            // Unlike Spawn, which reports a bad id and returns null, this path throws.
            if (string.IsNullOrEmpty(enemyId) || !NDAT.getTypeAndId(enemyId).valid)
            {
                throw new ArgumentException("Enemy id '" + enemyId + "' is not defined.",
                    nameof(enemyId));
            }

            // Without a current Nel map nothing can be requested, so the state is Loading rather
            // than Failed, and Prepare keeps returning false until such a map exists.
            var nelMap = CLAPI.Game.World.CurrentMap?.M2D as NelM2DBase;

            if (nelMap == null)
            {
                return ResourceState.Loading;
            }

            var requested = new List<PxlCharacter>();
            // The list must be published before getResources runs. The finally clears it, so an
            // exception cannot leave later loads being collected into this list.
            capturing = requested;

            try
            {
                NDAT.getResources(nelMap, enemyId);
            }
            finally
            {
                capturing = null;
            }

            // All characters are checked for errors before any is checked for loading, so a
            // failure outranks loading. For example, [loading, failed] yields Failed. An empty
            // list falls through to Ready.
            foreach (var character in requested)
            {
                if (character == null || character.errorOccured())
                {
                    return ResourceState.Failed;
                }
            }

            foreach (var character in requested)
            {
                if (!character.isLoadCompleted())
                {
                    return ResourceState.Loading;
                }
            }

            return ResourceState.Ready;
        }

        /// <summary>
        /// Creates the enemy at a position in <c>map</c> and registers it as an ally.
        /// </summary>
        internal static AIActor Spawn(
            string enemyId,
            Vector2 position,
            string behaviorId,
            string faction,
            Map2d map)
        {
            try
            {
                // A null map means the current map. Any other map must be the very same object as
                // the current one.
                var target = map ?? CLAPI.Game.World.CurrentMap;

                if (target == null || target.closed || !ReferenceEquals(target, CLAPI.Game.World.CurrentMap))
                {
                    return Fail("The target map is not the current writable map.");
                }
                if (!(target.M2D is NelM2DBase))
                {
                    return Fail("The target map is not a Nel map.");
                }
                if (string.IsNullOrEmpty(enemyId) || !NDAT.getTypeAndId(enemyId).valid)
                {
                    return Fail("Enemy id '" + enemyId + "' is not defined.");
                }
                if (!AiFactions.IsDefined(faction))
                {
                    return Fail("Faction '" + faction + "' is not defined.");
                }

                // Ready falls through the switch to creation.
                switch (PrepareResources(enemyId))
                {
                    case ResourceState.Failed:
                        return Fail("The resources of '" + enemyId + "' failed to load.");
                    case ResourceState.Loading:
                        return Fail("The resources of '" + enemyId + "' are still loading. Call " +
                            "AIAPI.Allies.Prepare(\"" + enemyId + "\") first and spawn once it " +
                            "returns true.");
                }

                // The same n tags the created enemy and forms its final key in Setup.
                long n = Interlocked.Increment(ref nextKey);
                var enemy = NDAT.createByKey(target, enemyId, "-Ally-" + n + "-");

                if (enemy == null)
                {
                    return Fail("Enemy '" + enemyId + "' could not be created.");
                }

                // If Setup throws, the half-built enemy is discarded and the exception is rethrown
                // to the outer catch, which reports it and returns null.
                try
                {
                    return Setup(target, enemy, enemyId, n, position, behaviorId, faction);
                }
                catch
                {
                    Discard(target, enemy);
                    throw;
                }
            }
            catch (Exception error)
            {
                CLAPI.Errors.Report(error, "CradleLoader.AI.Allies.Spawn '" + enemyId + "'");
                return null;
            }
        }

        /// <summary>
        /// Turns a freshly created enemy into a registered AIActor. The transform receives the
        /// position converted by map2ux and map2uy before assignMover, and setTo applies the map
        /// position once the mover is on the map. Faction search is refreshed after
        /// quitSummonAndAppear.
        /// </summary>
        private static AIActor Setup(
            Map2d target,
            NelEnemy enemy,
            string enemyId,
            long n,
            Vector2 position,
            string behaviorId,
            string faction)
        {
            enemy.smn_xorsp = XX.X.XORSP();
            // With enemy id "foo" and n = 3, the key becomes "foo_ally_3".
            enemy.key = enemyId + "_ally_" + n;
            var local = enemy.transform.localPosition;
            local.x = target.map2ux(position.x);
            local.y = target.map2uy(position.y);
            enemy.transform.localPosition = local;

            AiFactions.SetFaction(enemy, faction);
            AiFactions.SetTint(enemy, AiFactions.DefaultTint);
            AiFactions.SetAura(enemy, AiFactions.DefaultAura);

            target.assignMover(enemy, false);

            enemy.setTo(position.x, position.y);
            enemy.quitSummonAndAppear(true);
            AiFactions.RefreshSearch(enemy);
            var actor = AIActorRegistry.Attach(enemy);

            // A null behaviorId skips attaching. A failed attach undoes the registration just
            // made, along with the rest, and returns null.
            if (behaviorId != null && !actor.AttachBehavior(behaviorId, null))
            {
                Discard(target, enemy);
                return Fail("Behavior '" + behaviorId + "' could not be attached to ally '" +
                    enemyId + "'.");
            }

            return actor;
        }

        /// <summary>
        /// Removes the registration, tint and aura from an enemy and destroys it.
        /// </summary>
        private static void Discard(Map2d map, NelEnemy enemy)
        {
            Try(() => AIActorRegistry.Detach(enemy));
            Try(() => AiFactions.SetFaction(enemy, null));
            Try(() => AiFactions.SetTint(enemy, null));
            Try(() => AiFactions.SetAura(enemy, null));
            Try(() => map.removeMover(enemy));
            Try(() => enemy.destruct());
        }

        /// <summary>
        /// Swallows any exception and logs only its message as a warning.
        /// </summary>
        private static void Try(Action action)
        {
            try
            {
                action();
            }
            catch (Exception error)
            {
                Plugin.Logger.LogWarning("[CradleLoader.AI] Cleaning up a failed ally spawn: " +
                    error.Message);
            }
        }

        /// <summary>
        /// Reports the failure without throwing and returns null, so callers can write return
        /// Fail(...).
        /// </summary>
        private static AIActor Fail(string message)
        {
            Errors.Report(new InvalidOperationException(message), "CradleLoader.AI.Allies.Spawn");
            return null;
        }
    }

    /// <summary>
    /// Watches the resources requested while an ally is loaded.
    /// </summary>
    [HarmonyPatch(typeof(M2DBase), nameof(M2DBase.loadMaterialPxl), new[]
    {
        typeof(string),
        typeof(string),
        typeof(PxlCharacter),
        typeof(MTIOneImage),
        typeof(bool),
        typeof(bool),
        typeof(bool)
    }, new[]
    {
        ArgumentType.Normal,
        ArgumentType.Normal,
        ArgumentType.Ref,
        ArgumentType.Ref,
        ArgumentType.Normal,
        ArgumentType.Normal,
        ArgumentType.Normal
    })]
    internal static class Patch_M2DBase_loadMaterialPxl_AllyResources
    {
        // PcOut is a ref argument, so the postfix sees the character that loadMaterialPxl left
        // there. A null value is still added, and PrepareResources treats it as Failed.
        private static void Postfix(ref PxlCharacter PcOut)
        {
            AiAllySpawner.OnPxlRequested(PcOut);
        }
    }
}
