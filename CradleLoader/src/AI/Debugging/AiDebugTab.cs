/*
 * Draws the console's AI page on every GUI pass. It shows the registered replace rules and the
 * factions, then a sorted, clickable list of the actors on the current map, then details of the
 * selected actor. The actor list is rebuilt on every call. The selection, notice text, scroll
 * positions and styles live in fields and carry over between frames. Clicks and buttons never act
 * during drawing: they queue closures with DebugWindow.Later, so selection changes and actor calls
 * happen at a later GUI event. The tree view recurses through node children and shares one row
 * counter that caps its output.
 */
namespace CradleLoader.AI.Debugging
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using CradleLoader.DevConsole;
    using UnityEngine;

    /// <summary>
    /// The `AI` console page: the actors on the current map, their behavior
    /// tree, and the behavior's parameters.
    ///
    /// Anything that calls through an actor queues the work with
    /// `DebugWindow.Later`.
    /// </summary>
    internal sealed class AiDebugTab : IDebugTab
    {
        /// <summary>Cap on actor rows.</summary>
        private const int MaxListRows = 300;

        /// <summary>How many replace rules the summary shows.</summary>
        private const int MaxRuleRows = 8;

        /// <summary>Tree nodes drawn per actor, so a very large tree cannot stall the frame.</summary>
        private const int MaxTreeRows = 400;

        /// <summary>Deepest indent level drawn for tree rows.</summary>
        private const int MaxIndent = 10;

        /// <summary>
        /// Height in pixels of one actor-list row and of the header strip above the list.
        /// </summary>
        private const float RowHeight = 20f;
        /// <summary>
        /// Width of the name column in the name/value pairs that Row draws for the selected actor.
        /// </summary>
        private const float LabelWidth = 96f;
        /// <summary>
        /// Indent per tree depth level; with MaxIndent at 10 the indent never exceeds 160 pixels.
        /// </summary>
        private const float IndentWidth = 16f;
        /// <summary>
        /// Width of the one-letter status gutter in front of each tree row.
        /// </summary>
        private const float MarkWidth = 18f;

        /// <summary>
        /// Column headings; their order must match the cell indexes 0 to 6 that DrawActorRow fills.
        /// </summary>
        private static readonly string[] ColumnTitle = {
            "Key", "Kind", "Source", "Behavior", "State", "HP", "Target",
        };

        /// <summary>
        /// Fraction of the row width for each column, indexed like ColumnTitle; the shares sum to
        /// 1.0, so the last column ends at the row's right edge.
        /// </summary>
        private static readonly float[] ColumnShare = {
            0.18f, 0.11f, 0.16f, 0.16f, 0.18f, 0.09f, 0.12f,
        };

        private static readonly Color DimColor = new Color(0.5f, 0.5f, 0.5f);

        /// <summary>
        /// Built once, so each frame's sort reuses the same delegate.
        /// </summary>
        private static readonly Comparison<AIActor> ByKey = CompareKey;

        /// <summary>The actors currently on the map, refilled each frame.</summary>
        private readonly List<AIActor> rows = new List<AIActor>();

        /// <summary>The inspected actor; cleared once it is no longer valid.</summary>
        private AIActor selected;

        /// <summary>What the last button press did, shown under the buttons.</summary>
        private string notice;

        /// <summary>Scroll position of the actor list.</summary>
        private Vector2 listScroll;

        /// <summary>Scroll position of the behavior tree.</summary>
        private Vector2 treeScroll;

        /// <summary>Rows emitted for the current actor this frame.</summary>
        private int treeRows;

        /// <summary>Left-aligned, clipping so a long type name cannot run into the next cell.</summary>
        private GUIStyle labelStyle;

        /// <summary>Bold column headings.</summary>
        private GUIStyle headerStyle;

        /// <summary>Rows of the actor list.</summary>
        private GUIStyle rowStyle;

        /// <summary>The highlighted actor row.</summary>
        private GUIStyle selectedRowStyle;

        /// <summary>Tree nodes that did not run this tick.</summary>
        private GUIStyle dimStyle;

        /// <summary>`Running` on the last tick.</summary>
        private GUIStyle runningStyle;

        /// <summary>`Success` on the last tick.</summary>
        private GUIStyle successStyle;

        /// <summary>`Failure` on the last tick.</summary>
        private GUIStyle failureStyle;

        /// <summary>
        /// 30% of the window height, but at least 120 pixels; a 600 pixel window gives 180, a 300
        /// pixel window gives 120.
        /// </summary>
        private static float ListHeight => Mathf.Max(120f, DebugWindow.Height * 0.3f);

        /// <summary>
        /// 40% of the window height, but at least 160 pixels; a 600 pixel window gives 240, a 300
        /// pixel window gives 160.
        /// </summary>
        private static float TreeHeight => Mathf.Max(160f, DebugWindow.Height * 0.4f);

        /// <inheritdoc />
        public string Title => "AI";

        /// <inheritdoc />
        public bool Available => true;

        /// <inheritdoc />
        public void Shown()
        {
        }

        /// <inheritdoc />
        public void Hidden()
        {
        }

        /// <inheritdoc />
        public void Draw()
        {
            // Styles are built here, inside a GUI call, because they copy GUI.skin.
            this.EnsureStyles();
            // A stale selection is dropped only on the Layout event, so the Layout and Repaint
            // passes of one frame draw the same set of controls.
            if (Event.current.type == EventType.Layout
                && this.selected != null
                && !this.selected.IsValid)
            {
                this.selected = null;
            }

            this.DrawReplaceRules();
            GUILayout.Space(6f);
            this.DrawFactions();
            GUILayout.Space(6f);
            // The map may be null; the header line then reads "(none)".
            this.DrawActorList(CLAPI.Game.World.CurrentMap);
            GUILayout.Space(6f);
            // Null either because nothing was clicked yet or because the check above cleared an
            // invalid actor.
            if (this.selected == null)
            {
                GUILayout.Label("Click an actor above to select it.");
                return;
            }

            this.DrawSelected(this.selected);
        }

        /// <summary>
        /// Which actor-AI replacements are registered, capped so mods that
        /// register hundreds of rules cannot stall the frame.
        /// </summary>
        private void DrawReplaceRules()
        {
            // Rules are shown in the order the registry returns them, and only the first
            // MaxRuleRows.
            IReadOnlyList<AIReplaceRule> rules = AIReplaceRegistry.Rules;
            GUILayout.Label($"Replace rules: {rules.Count}", this.headerStyle);
            // With 12 rules, 8 lines are drawn followed by "... 4 more".
            int shown = Math.Min(rules.Count, MaxRuleRows);
            for (int i = 0; i < shown; i++)
            {
                AIReplaceRule rule = rules[i];
                GUILayout.Label(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "{0}  {1}  ->  {2}  owner={3}  priority={4}  matched={5}",
                        rule.Kind,
                        rule.Target,
                        rule.BehaviorId,
                        rule.Owner,
                        rule.Priority,
                        rule.Matched),
                    this.labelStyle);
            }

            if (rules.Count > shown)
            {
                GUILayout.Label($"... {rules.Count - shown} more");
            }
        }

        /// <summary>Draws the clickable actor list for the current map.</summary>
        private void DrawActorList(m2d.Map2d map)
        {
            // Refilled and sorted by key on every call, so the row order does not depend on the
            // order the registry returns.
            this.rows.Clear();
            this.rows.AddRange(AIActorRegistry.GetActors(map));
            this.rows.Sort(ByKey);
            GUILayout.Label($"Map: {(map == null ? "(none)" : map.key)}    Actors on this map: {this.rows.Count}");
            // The heading strip sits outside the scroll view, so it stays in place while the list
            // scrolls.
            Rect header = GUILayoutUtility.GetRect(0f, RowHeight, GUILayout.ExpandWidth(true));
            for (int i = 0; i < ColumnTitle.Length; i++)
            {
                GUI.Label(Cell(header, i), ColumnTitle[i], this.headerStyle);
            }

            this.listScroll = GUILayout.BeginScrollView(this.listScroll, GUILayout.Height(ListHeight));
            // Only the first 300 sorted actors get rows; the rest are counted in the "more" line.
            int shown = Math.Min(this.rows.Count, MaxListRows);
            for (int i = 0; i < shown; i++)
            {
                this.DrawActorRow(this.rows[i]);
            }

            if (this.rows.Count > shown)
            {
                GUILayout.Label($"... {this.rows.Count - shown} more");
            }

            GUILayout.EndScrollView();
        }

        /// <summary>Draws one selectable row of the actor list.</summary>
        private void DrawActorRow(AIActor actor)
        {
            // The whole row is one invisible button drawn first, with the cell labels drawn over
            // it, so a click anywhere on the row selects the actor.
            Rect rect = GUILayoutUtility.GetRect(0f, RowHeight, GUILayout.ExpandWidth(true));
            if (GUI.Button(rect, GUIContent.none, ReferenceEquals(actor, this.selected) ? this.selectedRowStyle : this.rowStyle))
            {
                // The selection change is deferred so that `selected` does not change between the
                // passes of this frame.
                DebugWindow.Later(() => this.Select(actor));
            }

            // A null key shows "(unnamed)" and a null behavior id shows "-", both here and in the
            // detail panel.
            GUI.Label(Cell(rect, 0), actor.Key ?? "(unnamed)", this.labelStyle);
            GUI.Label(Cell(rect, 1), actor.DebugKind, this.labelStyle);
            GUI.Label(Cell(rect, 2), actor.DebugSource, this.labelStyle);
            GUI.Label(Cell(rect, 3), actor.BehaviorId ?? "-", this.labelStyle);
            GUI.Label(Cell(rect, 4), actor.DebugState, this.labelStyle);
            GUI.Label(Cell(rect, 5), Pair(actor.Hp, actor.MaxHp), this.labelStyle);
            GUI.Label(Cell(rect, 6), TargetKey(actor), this.labelStyle);
        }

        /// <summary>Draws the selected actor's behavior, parameters, buttons, and tree.</summary>
        private void DrawSelected(AIActor actor)
        {
            GUILayout.Label("Selected actor", this.headerStyle);
            Row("Key", actor.Key ?? "(unnamed)");
            Row("Kind", actor.DebugKind);
            Row("Faction", actor.Faction);
            Row("Source", actor.DebugSource);
            Row("Behavior", actor.BehaviorId ?? "-");
            Row("State", actor.DebugState);
            Row("HP", Pair(actor.Hp, actor.MaxHp));
            Row("Position", $"{Num(actor.X)}, {Num(actor.Y)}");
            Row("Velocity", $"{Num(actor.VelocityX)}, {Num(actor.VelocityY)}");
            Row("Facing", actor.Facing.ToString());
            Row("Target", TargetKey(actor));
            // The native AI line appears only when the actor's Character is an nel.NelEnemy whose
            // getAI returns an nel.NAI.
            if (actor.Character is nel.NelEnemy enemy && enemy.getAI() is nel.NAI nai)
            {
                Row("Native AI", NativeAiState(actor, nai));
            }

            this.DrawButtons(actor);
            // Set by ReloadSelected or TargetPlayer when queued work runs; Select clears it when
            // another actor is picked.
            if (this.notice != null)
            {
                GUILayout.Label(this.notice);
            }

            GUILayout.Space(4f);
            this.DrawParameters(actor);
            GUILayout.Space(4f);
            this.DrawTree(actor);
        }

        /// <summary>Draws the defined factions and the pairings explicitly given a relation.</summary>
        private void DrawFactions()
        {
            GUILayout.Label(
                "Factions: " + string.Join(", ", AiFactions.Defined),
                this.headerStyle);
            // One label per explicitly set pair; pairs with no explicit relation are not listed.
            foreach ((string a, string b, AIFactionRelation relation) in AiFactions.ExplicitRelations())
            {
                GUILayout.Label($"{a} - {b}: {relation}", this.labelStyle);
            }
        }

        /// <summary>
        /// The enable, detach, reload, clear-target, and target-player buttons.
        /// All of them act through actor instance methods, so they are queued
        /// to the next GUI event.
        /// </summary>
        private void DrawButtons(AIActor actor)
        {
            // Every enable state below is ANDed with this saved value, and the value is restored
            // before each EndHorizontal, so controls after this method keep the caller's state.
            bool enabled = GUI.enabled;
            bool attached = actor.DebugRuntime != null;
            GUILayout.BeginHorizontal();
            // Enable, Detach and Reload need a runtime, so they are greyed out while DebugRuntime
            // is null.
            GUI.enabled = enabled && attached;
            if (GUILayout.Button(actor.IsBehaviorEnabled ? "Disable" : "Enable"))
            {
                // The toggle reads IsBehaviorEnabled again when it runs, so it flips the state at
                // that moment, not the one shown on the label.
                Queue(actor, (queued) => queued.SetBehaviorEnabled(!queued.IsBehaviorEnabled));
            }

            if (GUILayout.Button("Detach"))
            {
                Queue(actor, (queued) => queued.DetachBehavior());
            }

            if (GUILayout.Button("Reload"))
            {
                Queue(actor, this.ReloadSelected);
            }

            GUI.enabled = enabled;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Clear target is clickable only while the actor has a target.
            GUI.enabled = enabled && actor.Target != null;
            if (GUILayout.Button("Clear target"))
            {
                Queue(actor, (queued) => queued.ClearTarget());
            }

            // Target player is clickable only while a player exists; TargetPlayer checks again
            // because the player may be gone by the time the queued call runs.
            GUI.enabled = enabled && CLAPI.Game.World.CurrentPlayer != null;
            if (GUILayout.Button("Target player"))
            {
                Queue(actor, this.TargetPlayer);
            }

            GUI.enabled = enabled;
            GUILayout.EndHorizontal();
        }

        /// <summary>Lists the behavior's parameters, read-only.</summary>
        private void DrawParameters(AIActor actor)
        {
            GUILayout.Label("Parameters (read-only)", this.headerStyle);
            BehaviorRuntime runtime = actor.DebugRuntime;
            // An actor with no runtime and a runtime with no parameters both show "(none)".
            if (runtime == null || runtime.Parameters.Count == 0)
            {
                GUILayout.Label("(none)");
                return;
            }

            foreach (KeyValuePair<string, object> parameter in runtime.Parameters)
            {
                GUILayout.Label($"{parameter.Key} = {FormatValue(parameter.Value)}");
            }
        }

        /// <summary>Draws the behavior tree with each node's last status marked.</summary>
        private void DrawTree(AIActor actor)
        {
            GUILayout.Label("Behavior tree", this.headerStyle);
            BehaviorRuntime runtime = actor.DebugRuntime;
            if (runtime == null)
            {
                GUILayout.Label("No behavior attached.");
                return;
            }

            GUILayout.Label(
                $"Tick {runtime.TickIndex.ToString(CultureInfo.InvariantCulture)}. Bright rows ran in the latest tick; dim rows show their last status.");
            this.treeScroll = GUILayout.BeginScrollView(this.treeScroll, GUILayout.Height(TreeHeight));
            // Reset before each tree is drawn; DrawNode increments it and stops once it reaches
            // MaxTreeRows.
            this.treeRows = 0;
            // The root is drawn at depth 0, and every node is compared against this one tick
            // index.
            this.DrawNode(runtime.Root, 0, runtime.TickIndex);
            // The note appears once the row counter has reached the cap.
            if (this.treeRows >= MaxTreeRows)
            {
                GUILayout.Label("... more nodes not shown");
            }

            GUILayout.EndScrollView();
        }

        /// <summary>Draws one node and its children, indenting by depth.</summary>
        private void DrawNode(BehaviorNode node, int depth, long tickIndex)
        {
            // Checked before every node, so once 400 rows are drawn each remaining call returns at
            // once. Nodes are drawn parent first and then children in order, so a cut keeps the
            // upper part of the tree.
            if (this.treeRows >= MaxTreeRows)
            {
                return;
            }

            this.treeRows++;
            // A node is bright only if it ran in the runtime's current tick; otherwise it is dim,
            // but the gutter letter still shows its older status.
            GUIStyle style = node.LastTickIndex == tickIndex
                ? this.StatusStyle(node.LastStatus)
                : this.dimStyle;
            GUILayout.BeginHorizontal();
            // Depth is capped for indenting only: depth 14 draws at 10 × 16 = 160 pixels, the same
            // as depth 10.
            GUILayout.Space(Math.Min(depth, MaxIndent) * IndentWidth);
            GUILayout.Label(Mark(node.LastStatus), style, GUILayout.Width(MarkWidth));
            GUILayout.Label(node.TypeName + "  " + node.Id, style);
            GUILayout.EndHorizontal();
            // Children are drawn one level deeper; only the row cap limits how far the recursion
            // goes.
            IReadOnlyList<BehaviorNode> children = node.DebugChildren;
            for (int i = 0; i < children.Count; i++)
            {
                this.DrawNode(children[i], depth + 1, tickIndex);
            }
        }

        /// <summary>
        /// Runs <paramref name="action"/> on the actor at the next GUI event,
        /// skipping it if the actor is no longer valid by then.
        /// </summary>
        private static void Queue(AIActor actor, Action<AIActor> action)
        {
            DebugWindow.Later(() =>
            {
                // Validity is checked when the work runs rather than when the button was pressed,
                // because the actor can become invalid in between.
                if (actor.IsValid)
                {
                    action(actor);
                }
            });
        }

        /// <summary>Selects an actor and resets the tree scroll to its top.</summary>
        private void Select(AIActor actor)
        {
            this.selected = actor;
            // The old message is cleared so that it is not shown under a different actor, and the
            // tree view starts at its top.
            this.notice = null;
            this.treeScroll = Vector2.zero;
        }

        /// <summary>
        /// Reloads the actor's behavior; the reload counts as failed when the
        /// actor still holds the runtime it had before.
        /// </summary>
        private void ReloadSelected(AIActor actor)
        {
            string id = actor.BehaviorId;
            // With no behavior id there is nothing to reload, and the previous notice stays as it
            // was.
            if (id == null)
            {
                return;
            }

            // Failure is detected by reference: if ReloadBehavior left the same runtime object in
            // place, no new one was made. A success clears the notice.
            BehaviorRuntime before = actor.DebugRuntime;
            actor.ReloadBehavior(id);
            this.notice = ReferenceEquals(before, actor.DebugRuntime)
                ? "Reload failed: BehaviorRepository could not create '" + id + "'."
                : null;
        }

        /// <summary>
        /// Aims the actor at the player and reports when `SetTarget` rejects it.
        /// </summary>
        private void TargetPlayer(AIActor actor)
        {
            // The player is read again when the queued work runs, not when the button was drawn.
            nel.PR player = CLAPI.Game.World.CurrentPlayer;
            if (player == null)
            {
                this.notice = "No player on the map.";
                return;
            }

            this.notice = actor.SetTarget(player)
                ? null
                : "SetTarget rejected the player (not on this actor's map, or not alive).";
        }

        /// <summary>Creates the fixed styles the first time they are drawn.</summary>
        private void EnsureStyles()
        {
            // dimStyle serves as the built-once flag; all styles are created together in this
            // single call.
            if (this.dimStyle != null)
            {
                return;
            }

            this.labelStyle = new GUIStyle(GUI.skin.label) { clipping = TextClipping.Clip };
            // Derived from labelStyle, so headings also clip.
            this.headerStyle = new GUIStyle(this.labelStyle) { fontStyle = FontStyle.Bold };
            // Plain label style, so an unselected row button draws no button background.
            this.rowStyle = new GUIStyle(GUI.skin.label);
            // Only the selected row gets a solid filled background, made by ConsoleView.Solid.
            this.selectedRowStyle = new GUIStyle(GUI.skin.label)
            {
                normal = { background = ConsoleView.Solid(new Color(0.2f, 0.32f, 0.5f, 0.8f)) },
            };
            this.dimStyle = new GUIStyle(this.labelStyle) { normal = { textColor = DimColor } };
            this.runningStyle = new GUIStyle(this.labelStyle)
            {
                normal = { textColor = new Color(1f, 0.85f, 0.3f) },
            };
            this.successStyle = new GUIStyle(this.labelStyle)
            {
                normal = { textColor = new Color(0.4f, 0.9f, 0.4f) },
            };
            this.failureStyle = new GUIStyle(this.labelStyle)
            {
                normal = { textColor = new Color(1f, 0.4f, 0.4f) },
            };
        }

        /// <summary>Maps a tick status to its style.</summary>
        private GUIStyle StatusStyle(NodeStatus? status)
        {
            // A null status, or any value other than the three below, falls back to the dim style.
            if (status.HasValue)
            {
                switch (status.Value)
                {
                    case NodeStatus.Running: return this.runningStyle;
                    case NodeStatus.Success: return this.successStyle;
                    case NodeStatus.Failure: return this.failureStyle;
                }
            }

            return this.dimStyle;
        }

        /// <summary>One character per tick status, for the left gutter.</summary>
        private static string Mark(NodeStatus? status)
        {
            // A node with no recorded status gets ".".
            if (status.HasValue)
            {
                switch (status.Value)
                {
                    case NodeStatus.Running: return "R";
                    case NodeStatus.Success: return "S";
                    case NodeStatus.Failure: return "F";
                }
            }

            return ".";
        }

        /// <summary>Draws a fixed-width label followed by the value.</summary>
        private static void Row(string label, string value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(LabelWidth));
            GUILayout.Label(value);
            GUILayout.EndHorizontal();
        }

        /// <summary>The horizontal strip of a row of the actor list that column <paramref name="column"/> owns.</summary>
        private static Rect Cell(Rect row, int column)
        {
            // For a row at x 0 and 1000 pixels wide, column 2 starts at 180 + 110 = 290 and
            // returns x 294 and width 160 − 8 = 152, leaving a 4 pixel margin on each side.
            float x = row.x;
            for (int i = 0; i < column; i++)
            {
                x += row.width * ColumnShare[i];
            }

            return new Rect(x + 4f, row.y, (row.width * ColumnShare[column]) - 8f, row.height);
        }

        /// <summary>Formats a float for the table, with a locale-independent point separator.</summary>
        private static string Num(float value)
        {
            // Always two decimals with a point: 3.14159 gives "3.14", and −0.5 gives "-0.50".
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>Formats a current / maximum pair.</summary>
        private static string Pair(int current, int max)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} / {1}", current, max);
        }

        /// <summary>What the engine's own `NAI` is doing.</summary>
        private static string NativeAiState(AIActor actor, nel.NAI nai)
        {
            // The control text depends only on IsBehaviorEnabled; nothing is read from the NAI for
            // this part.
            string control = actor.IsBehaviorEnabled
                ? "paused (behavior tree in control)"
                : "running";
            string awake = nai.is_awaken ? "awake" : "asleep";
            m2d.M2Attackable aimTarget = nai.AimPr;
            // A target with no key is shown by its runtime type name.
            string aim = aimTarget != null ? (aimTarget.key ?? aimTarget.GetType().Name) : "-";
            // With no current ticket this shows "-".
            string ticket = nai.getCurTicket()?.type.ToString() ?? "-";
            string gaze = nai.HasF(nel.NAI.FLAG.LOOKAT_PC) ? ", gazing" : string.Empty;
            // For example "running, awake, aim -, ticket -, gazing".
            return $"{control}, {awake}, aim {aim}, ticket {ticket}{gaze}";
        }

        /// <summary>The aim target's key, or a dash when there is none.</summary>
        private static string TargetKey(AIActor actor)
        {
            m2d.M2Attackable target = actor.Target;
            if (target == null)
            {
                return "-";
            }

            return target.key ?? "(unnamed)";
        }

        /// <summary>Formats one parameter value without losing the point of a float.</summary>
        private static string FormatValue(object value)
        {
            // Invariant culture keeps 1.5f as "1.5" even under a locale that writes a decimal
            // comma.
            return value == null
                ? "null"
                : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null keys compare as empty strings, so they sort first; the comparison is ordinal, so
        /// "Zed" sorts before "alpha".
        /// </summary>
        private static int CompareKey(AIActor a, AIActor b)
        {
            return string.CompareOrdinal(a.Key ?? string.Empty, b.Key ?? string.Empty);
        }
    }
}
