/*
 * Draws the Crafting tab from CraftRegistry. It shows a count of found and installed recipes and
 * any unreadable tables. It then draws one row per entry with its mod, ids, kind, unlock, state,
 * whether the game has it unlocked, and its reason text. Everything is read again on each draw and
 * nothing is cached.
 */
using CradleLoader.Crafting;
using UnityEngine;

// Lists the custom recipes the mod found, with the things a player tends to be
// puzzling about: did the recipe install, is it learned yet, and why not.

namespace CradleLoader.DevConsole
{
    internal sealed class CraftingDebugTab : IDebugTab
    {
        /// <summary>
        /// Header and row cells use the same widths so the columns line up; Reason takes whatever
        /// width remains.
        /// </summary>
        private const float IdWidth = 120f;
        private const float KeyWidth = 220f;
        private const float KindWidth = 80f;
        private const float UnlockWidth = 60f;
        private const float StatusWidth = 80f;
        private const float LearnedWidth = 60f;

        public string Title
            => "Crafting";

        public bool Available
            => true;

        public void Shown()
        {
        }

        public void Hidden()
        {
        }

        public void Draw()
        {
            var entries = CraftRegistry.Entries;
            var installed = 0;
            foreach (CraftEntry entry in entries)
                if (entry.State == CraftState.Installed)
                    installed++;

            GUILayout.Label($"Custom recipes: {entries.Count} found, {installed} installed");

            // Table errors are listed before the empty check, so they still show when no recipe
            // was read at all.
            foreach (string error in CraftRegistry.TableErrors)
                GUILayout.Label($"Unreadable table: {error}");

            // With no entries the column header is skipped as well.
            if (entries.Count == 0)
                return;

            GUILayout.BeginHorizontal();
            GUILayout.Label("Mod", GUILayout.Width(IdWidth));
            GUILayout.Label("Id", GUILayout.Width(IdWidth));
            GUILayout.Label("Key", GUILayout.Width(KeyWidth));
            GUILayout.Label("Kind", GUILayout.Width(KindWidth));
            GUILayout.Label("Unlock", GUILayout.Width(UnlockWidth));
            GUILayout.Label("Status", GUILayout.Width(StatusWidth));
            GUILayout.Label("Learned", GUILayout.Width(LearnedWidth));
            GUILayout.Label("Reason", GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();

            foreach (CraftEntry entry in entries)
            {
                var recipe = entry.Recipe;
                bool isInstalled = entry.State == CraftState.Installed;

                GUILayout.BeginHorizontal();
                GUILayout.Label(entry.ModId, GUILayout.Width(IdWidth));
                // A missing id shows as blank and a missing key as '-'; an entry without a recipe
                // shows '-' for Kind and Unlock.
                GUILayout.Label(entry.RecipeId ?? "", GUILayout.Width(IdWidth));
                GUILayout.Label(entry.Key ?? "-", GUILayout.Width(KeyWidth));
                GUILayout.Label(recipe == null ? "-" : recipe.Kind.ToString(), GUILayout.Width(KindWidth));
                GUILayout.Label(recipe == null ? "-" : recipe.Unlock.ToString(), GUILayout.Width(UnlockWidth));
                GUILayout.Label(entry.State.ToString(), GUILayout.Width(StatusWidth));
                // Learned is 'yes' only for installed entries the game reports as unlocked; the &&
                // means IsUnlocked is never asked about a recipe that was not installed.
                GUILayout.Label(isInstalled && CLAPI.Crafting.IsUnlocked(entry.Key) ? "yes" : "no", GUILayout.Width(LearnedWidth));

                // The reason for a skipped recipe answers "why won't mine appear".
                GUILayout.Label(entry.Reason ?? "", GUILayout.ExpandWidth(true));
                GUILayout.EndHorizontal();
            }
        }
    }
}
