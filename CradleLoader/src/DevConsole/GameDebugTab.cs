/*
 * Draws the Game tab. Each draw reads the current map and player from CLAPI.Game.World and shows
 * position, vitals, state, staff and magic. Frame counters and two action buttons follow, then up
 * to MaxEnemyRows living enemies with their distance from the player. Only the frame rate carries
 * over between draws, as a smoothed value updated on repaint passes.
 */
using System;
using System.Collections.Generic;
using nel;
using UnityEngine;

// Where the player is, how they're doing, what the staff presently carries, and the
// living enemies on the current map. Everything but the frame rate is read live.

namespace CradleLoader.DevConsole
{
    internal sealed class GameDebugTab : IDebugTab
    {
        private const int MaxEnemyRows = 40;
        private const float LabelWidth = 96f;

        private readonly List<NelEnemy> enemies = new List<NelEnemy>();

        /// <summary>
        /// Smoothed frames per second; zero until the first repaint sample.
        /// </summary>
        private float fps;

        public string Title
            => "Game";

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
            var map = CLAPI.Game.World.CurrentMap;
            PR player = CLAPI.Game.World.CurrentPlayer;

            // Sampled only on Repaint, once per frame, since Draw also runs for layout and input
            // events. Unscaled time keeps a changed time scale out of the figure, and the > 0 test
            // avoids dividing by zero.
            if (Event.current.type == EventType.Repaint && Time.unscaledDeltaTime > 0f)
            {
                float sample = 1f / Time.unscaledDeltaTime;
                // The first sample is taken as is, and later ones move the value 10% of the way:
                // at 60 with a sample of 30, fps becomes 57.
                fps = fps <= 0f ? sample : Mathf.Lerp(fps, sample, 0.1f);
            }

            Row("Map", map is null ? "(none)" : map.key);

            if (player == null)
                GUILayout.Label("No player on the map. Load a save or start a new game.");
            else
            {
                Row("Position", $"{Num(player.x, "0.00")}, {Num(player.y, "0.00")} (tiles)");
                Row("HP", $"{Num(player.hp, "0")} / {Num(player.maxhp, "0")}");
                Row("MP", $"{Num(player.mp, "0")} / {Num(player.maxmp, "0")}");
                Row("EP", $"{Num(player.ep, "0")} / {Num(1000f, "0")}");
                Row("State", player.current_state.ToString());
                Row("Staff", StaffText(player));
                Row("Magic", MagicText(player));
            }

            Row("Frame", Time.frameCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Row("FPS", Num(fps, "0.0"));
            Row("Time scale", Num(Time.timeScale, "0.00"));

            bool wasEnabled = GUI.enabled;
            GUILayout.BeginHorizontal();
            GUI.enabled = wasEnabled && player != null;
            if (GUILayout.Button("Heal", GUILayout.Width(90f)))
                DebugWindow.Later(() => CLAPI.DevConsole.Execute("heal"));

            // Unlike Heal, the copy handler reads player fields, so it checks player itself
            // besides relying on the disabled state. The text, as 'mapkey x y', is formatted now,
            // and only the clipboard write is deferred.
            if (GUILayout.Button("Copy position", GUILayout.Width(120f)) && player != null)
            {
                string position = $"{map?.key ?? string.Empty} {Num(player.x, "0.00")} {Num(player.y, "0.00")}";
                DebugWindow.Later(() => GUIUtility.systemCopyBuffer = position);
            }

            GUI.enabled = wasEnabled;
            GUILayout.EndHorizontal();

            // The enemy list is a field that is emptied and refilled on every Draw call; without a
            // map there are no movers and it stays empty.
            enemies.Clear();
            m2d.M2Mover[] movers = map?.getVectorMover();
            if (movers != null)
                foreach (m2d.M2Mover mover in movers)
                {
                    if (mover is NelEnemy enemy && enemy.is_alive)
                        enemies.Add(enemy);
                }

            GUILayout.Space(4f);
            GUILayout.Label($"Living enemies on this map: {enemies.Count}");
            // With 55 living enemies, 40 rows are drawn, followed by '... 15 more'.
            int shown = Math.Min(enemies.Count, MaxEnemyRows);
            for (var i = 0; i < shown; i++)
            {
                NelEnemy enemy = enemies[i];
                GUILayout.BeginHorizontal();
                GUILayout.Label(enemy.key ?? "(unnamed)", GUILayout.ExpandWidth(true));
                GUILayout.Label($"{Num(enemy.hp, "0")} / {Num(enemy.maxhp, "0")}", GUILayout.Width(110f));
                GUILayout.Label(
                    player == null
                        ? "-"
                        : $"{Num(Vector2.Distance(new Vector2(player.x, player.y), new Vector2(enemy.x, enemy.y)), "0.0")} tiles",
                    GUILayout.Width(80f));
                GUILayout.EndHorizontal();
            }

            if (enemies.Count > MaxEnemyRows)
                GUILayout.Label($"... {enemies.Count - MaxEnemyRows} more");
        }

        private static void Row(string label, string value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(LabelWidth));
            GUILayout.Label(value);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal point whatever the system locale.
        /// </summary>
        private static string Num(float value, string format)
            => value.ToString(format, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns '(none)' when the player has no Skill or the current equip has no source staff;
        /// otherwise returns the staff key and grade.
        /// </summary>
        private static string StaffText(PR player)
        {
            if (player.Skill == null)
                return "(none)";

            PrCaneEquip equip = player.Skill.getCurrentCaneEquip();
            CaneManager.CaneItem staff = equip.getSrcCane();
            return staff != null ? $"{staff.key}, grade {equip.grade}" : "(none)";
        }

        /// <summary>
        /// Shows the current magic kind and appends ' (custom)' when MagicRegistry reports it as
        /// custom.
        /// </summary>
        private static string MagicText(PR player)
        {
            MagicSelector selector = player.Skill?.MagicSel;
            if (selector == null)
                return "(none)";

            MGKIND kind = selector.GetCurent(false);
            return kind + (CradleLoader.Magic.Game.MagicRegistry.IsCustom(kind) ? " (custom)" : string.Empty);
        }
    }
}
