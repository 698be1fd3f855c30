/*
 * Draws the Addons tab of the debug window. On layout passes it copies the catalog's items,
 * plugins and skills into three row lists, filtered by a case-insensitive substring and capped
 * together at MaxRows, and every pass then draws those lists as tables. Buttons never act while
 * drawing: each hands a prepared console line or staff id to DebugWindow.Later. Run or Equip then
 * writes the outcome into notice, which later draws show at the bottom. All buttons are disabled
 * while there is no current player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CradleLoader.Addons;
using CradleLoader.Addons.Authoring;
using CradleLoader.Addons.Catalog;
using CradleLoader.Addons.Definitions;
using CradleLoader.Addons.Runtime;
using UnityEngine;

// Lists the addons in the catalog: items, plugins and skills, with their ids. Most
// buttons run the matching console commands, so people don't have to read an id out
// of a file and guess the command name. The tab says when the catalog isn't ready yet.

namespace CradleLoader.DevConsole
{
    internal sealed class AddonsDebugTab : IDebugTab
    {
        // Large enough that someone can't silently fall off the bottom of the list;
        // the filter is how you get anything further down.
        private const int MaxRows = 150;

        /// <summary>
        /// Fixed column widths, shared by all three tables so their Kind, State and button columns
        /// line up.
        /// </summary>
        private const float KindWidth = 64f;
        private const float StateWidth = 120f;
        private const float ButtonWidth = 70f;

        private string filter = string.Empty;

        // Set by a button to report how its action went.
        private string notice = string.Empty;

        /// <summary>
        /// Only BuildRows fills these and Draw only reads them, so both IMGUI passes of a frame see
        /// the same rows.
        /// </summary>
        private readonly List<Row> itemRows = new List<Row>();
        private readonly List<Row> pluginRows = new List<Row>();
        private readonly List<Row> skillRows = new List<Row>();
        /// <summary>
        /// Counts rows accepted so far in the current rebuild, shared across all three lists;
        /// truncated records that at least one matching id was dropped at the cap.
        /// </summary>
        private int rows;
        private bool truncated;

        public string Title
            => "Addons";

        public bool Available
            => CLAddonsAPI.Catalog != null;

        public void Shown()
        {
        }

        public void Hidden()
        {
        }

        public void Draw()
        {
            AddonCatalog catalog = CLAddonsAPI.Catalog;
            if (catalog == null)
            {
                GUILayout.Label("Addons isn't ready.");
                return;
            }

            // The tables are rebuilt from the catalog on layout passes only.
            if (Event.current.type == EventType.Layout)
                BuildRows(catalog);

            // The buttons act on the player, so they are disabled without a loaded game.
            var hasGame = CLAPI.Game.World.CurrentPlayer != null;

            // Unity IMGUI needs the same controls in the Layout and Repaint passes of an event.
            // That is why the rows change only on Layout: a rebuild between the two would change
            // how many controls follow this filter bar.
            GUILayout.BeginHorizontal();
            GUILayout.Label("Filter", GUILayout.Width(48f));
            DebugWindow.NameNext("addons_filter");
            filter = GUILayout.TextField(filter, GUILayout.ExpandWidth(true));
            // Clearing is deferred like the other actions, so the text field keeps its value for
            // the rest of this pass.
            if (GUILayout.Button("Clear", GUILayout.Width(56f)))
                DebugWindow.Later(() => filter = string.Empty);

            GUILayout.EndHorizontal();

            GUILayout.Label(
                hasGame
                    ? "Buttons run the console commands; the result is printed in the console."
                    : "Load a save or start a new game to use the buttons.");

            // The outer enabled state is saved and restored below, so a window that is already
            // disabled stays disabled, and nothing after the tables inherits the game check.
            var wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && hasGame;

            GUILayout.Space(4f);
            GUILayout.Label($"Items ({catalog.Items.Count})");
            foreach (Row row in itemRows)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(row.Id, GUILayout.ExpandWidth(true));
                GUILayout.Label(row.Kind, GUILayout.Width(KindWidth));
                if (GUILayout.Button("Give", GUILayout.Width(ButtonWidth)))
                {
                    // The command text is fixed now, so the deferred action runs this row's
                    // command whatever the lists hold when it executes.
                    string line = $"give {row.Id}";
                    DebugWindow.Later(() => Run(line));
                }

                // The && means the Equip button is never created for non-staff items, so only
                // staff rows get a second button.
                if (row.IsStaff && GUILayout.Button("Equip", GUILayout.Width(ButtonWidth)))
                {
                    string id = row.Id;
                    DebugWindow.Later(() => Equip(id));
                }

                GUILayout.EndHorizontal();
            }

            GUILayout.Space(4f);
            GUILayout.Label($"Plugins ({catalog.Plugins.Count})");
            foreach (Row row in pluginRows)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(row.Id, GUILayout.ExpandWidth(true));
                GUILayout.Label(row.Kind, GUILayout.Width(KindWidth));
                GUILayout.Label(row.State, GUILayout.Width(StateWidth));
                if (GUILayout.Button("Get", GUILayout.Width(ButtonWidth)))
                {
                    // Plugin commands take the id and a verb, Get, On or Off, matching the Get,
                    // Equip and Unequip buttons; skills below follow the same shape with Learn, On
                    // and Off.
                    string line = $"plugin {row.Id} Get";
                    DebugWindow.Later(() => Run(line));
                }

                if (GUILayout.Button("Equip", GUILayout.Width(ButtonWidth)))
                {
                    string line = $"plugin {row.Id} On";
                    DebugWindow.Later(() => Run(line));
                }

                if (GUILayout.Button("Unequip", GUILayout.Width(ButtonWidth)))
                {
                    string line = $"plugin {row.Id} Off";
                    DebugWindow.Later(() => Run(line));
                }

                GUILayout.EndHorizontal();
            }

            GUILayout.Space(4f);
            GUILayout.Label($"Skills ({catalog.Skills.Count})");
            foreach (Row row in skillRows)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(row.Id, GUILayout.ExpandWidth(true));
                GUILayout.Label(row.Kind, GUILayout.Width(KindWidth));
                GUILayout.Label(row.State, GUILayout.Width(StateWidth));
                if (GUILayout.Button("Learn", GUILayout.Width(ButtonWidth)))
                {
                    string line = $"skill {row.Id} Learn";
                    DebugWindow.Later(() => Run(line));
                }

                if (GUILayout.Button("On", GUILayout.Width(ButtonWidth)))
                {
                    string line = $"skill {row.Id} On";
                    DebugWindow.Later(() => Run(line));
                }

                if (GUILayout.Button("Off", GUILayout.Width(ButtonWidth)))
                {
                    string line = $"skill {row.Id} Off";
                    DebugWindow.Later(() => Run(line));
                }

                GUILayout.EndHorizontal();
            }

            GUI.enabled = wasEnabled;

            // Drawn with empty text rather than skipped, so this line keeps its place whether or
            // not the list was truncated.
            GUILayout.Label(
                truncated
                    ? $"More rows match; narrow the filter to see them (limit {MaxRows})."
                    : string.Empty);
            GUILayout.Label(notice);
        }

        /// <summary>
        /// Resets the counters and lists, then walks items, plugins and skills in that order, each
        /// sorted by ordinal id. Because Accept shares one counter, earlier lists use up the cap
        /// first. With 140 matching items and 20 matching plugins, all items and 10 plugins get
        /// rows, no skills do, and truncated becomes true.
        /// </summary>
        private void BuildRows(AddonCatalog catalog)
        {
            rows = 0;
            truncated = false;
            itemRows.Clear();
            pluginRows.Clear();
            skillRows.Clear();

            foreach (var registration in catalog.Items.OrderBy(x => x.Item.Id, StringComparer.Ordinal))
            {
                ItemDefinition item = registration.Item;
                if (!Accept(item.Id))
                    continue;

                itemRows.Add(new Row
                {
                    Id = item.Id,
                    Kind = item.Kind.ToString(),
                    IsStaff = item.Kind == AddonItemKind.Staff
                });
            }

            // Without a state store every plugin and skill shows '-', since obtained and enabled
            // both stay false.
            IAddonStateStore state = CLAddonsAPI.State;
            foreach (PluginDefinition definition in catalog.Plugins.OrderBy(x => x.Id, StringComparer.Ordinal))
            {
                if (!Accept(definition.Id))
                    continue;

                bool obtained = state != null && state.IsObtained(definition.Id);
                bool enabled = state != null && state.IsEnabled(definition.Id);
                // State reads 'obtained, equipped' only when both flags are set; a plugin that is
                // enabled but not obtained still shows '-'.
                pluginRows.Add(new Row
                {
                    Id = definition.Id,
                    Kind = "Plugin",
                    State = obtained ? enabled ? "obtained, equipped" : "obtained" : "-"
                });
            }

            foreach (SkillDefinition definition in catalog.Skills.OrderBy(x => x.Id, StringComparer.Ordinal))
            {
                if (!Accept(definition.Id))
                    continue;

                bool obtained = state != null && state.IsObtained(definition.Id);
                bool enabled = state != null && state.IsEnabled(definition.Id);
                skillRows.Add(new Row
                {
                    Id = definition.Id,
                    Kind = "Skill",
                    State = obtained ? enabled ? "learned, on" : "learned" : "-"
                });
            }
        }

        /// <summary>
        /// Trims the filter on each call. An empty or all-space filter matches every id; otherwise
        /// any case-insensitive substring matches, so ' Fire ' matches 'big_fireball'.
        /// </summary>
        private bool Matches(string id)
        {
            string f = filter.Trim();
            return f.Length == 0 || id.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Filters first, so ids that don't match never count toward the cap; a matching id past
        /// MaxRows is refused and sets truncated instead.
        /// </summary>
        private bool Accept(string id)
        {
            if (!Matches(id))
                return false;

            if (rows >= MaxRows)
            {
                truncated = true;
                return false;
            }

            rows++;
            return true;
        }

        /// <summary>
        /// Executes through the dev console and records 'Ran: &lt;line&gt;', or, when Execute
        /// returns false, 'Failed: &lt;line&gt; (details in the console)'.
        /// </summary>
        private void Run(string line)
        {
            bool handled = CLAPI.DevConsole.Execute(line);
            notice = (handled ? "Ran: " : "Failed: ") + line
                     + (handled ? string.Empty : " (details in the console)");
        }

        /// <summary>
        /// Equips the staff through CLAddonsAPI rather than through a console line, and reports the
        /// outcome in notice.
        /// </summary>
        private void Equip(string id)
        {
            bool equipped = CLAddonsAPI.EquipStaff(id, 0);
            notice = (equipped ? "Equipped " : "Could not equip ") + id
                     + (equipped ? string.Empty : " (needs a loaded game)");
        }

        /// <summary>
        /// State stays null for items, whose table never draws it; IsStaff is only set for items.
        /// </summary>
        private sealed class Row
        {
            public string Id;
            public string Kind;
            public string State;
            public bool IsStaff;
        }
    }
}
