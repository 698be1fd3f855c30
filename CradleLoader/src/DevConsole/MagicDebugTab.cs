/*
 * Draws the Magic tab. Once MagicRegistry reports ready, it lists every registered custom magic
 * sorted by its numeric MGKIND, with its definition id, name and that number.
 */
using System.Collections.Generic;
using System.Linq;
using CradleLoader.Magic.Definitions;
using CradleLoader.Magic.Game;
using UnityEngine;

// Lists every custom magic the registry holds, with the one fact debugging it needs:
// which MGKIND number the game knows it by.

namespace CradleLoader.DevConsole
{
    internal sealed class MagicDebugTab : IDebugTab
    {
        private const float IdWidth = 220f;
        private const float KindWidth = 80f;

        public string Title
            => "Magic";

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
            if (!MagicRegistry.IsReady)
            {
                GUILayout.Label("The magic registry isn't ready yet.");
                return;
            }

            // Copied to a list so the count and the rows come from one snapshot of the registry.
            List<MagicRegistration> all = MagicRegistry.All.OrderBy(r => (int)r.Kind).ToList();
            GUILayout.Label($"Custom magic: {all.Count} registered");

            // An empty registry shows only the count line.
            if (all.Count == 0)
                return;

            GUILayout.BeginHorizontal();
            GUILayout.Label("Id", GUILayout.Width(IdWidth));
            GUILayout.Label("Name", GUILayout.ExpandWidth(true));
            GUILayout.Label("MGKIND", GUILayout.Width(KindWidth));
            GUILayout.EndHorizontal();

            foreach (MagicRegistration registration in all)
            {
                MagicDefinition definition = registration.Definition;
                GUILayout.BeginHorizontal();
                GUILayout.Label(definition.Id, GUILayout.Width(IdWidth));
                // A missing name shows as blank.
                GUILayout.Label(definition.Name ?? string.Empty, GUILayout.ExpandWidth(true));
                // The kind is printed as its integer value, the same value the rows are sorted by.
                GUILayout.Label(((int)registration.Kind).ToString(), GUILayout.Width(KindWidth));
                GUILayout.EndHorizontal();
            }
        }
    }
}
