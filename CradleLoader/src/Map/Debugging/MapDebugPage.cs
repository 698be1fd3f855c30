/*
 * The map debug page. Refresh, run from MapModule.LateUpdate, captures a MapDebugSnapshot at most
 * twice a second while the debug tab is shown or the overlay is on: the registered .cmap maps and
 * whether the world has them, the routes and skipped links, the replacements and which of them
 * wins, the element kinds and the current map's live elements, and the map event bindings. The
 * Tab draws that snapshot in the debug window; Tick, run by the overlay's OnGUI, draws a one-line
 * box with the current map when the overlay is switched on from the tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CradleLoader.DevConsole;
using CradleLoader.Map.Elements;
using CradleLoader.Map.Internal;
using CradleLoader.Map.Scripts;
using m2d;
using UnityEngine;

namespace CradleLoader.Map.Debugging;

internal static class MapDebugPage
{
    /// <summary>
    /// The refresh period is measured on Time.unscaledTime, so the page keeps updating even when
    /// the game's time scale is zero.
    /// </summary>
    private const float RefreshSeconds = .5f;
    /// <summary>
    /// Fixed column widths that Row uses so keys and owners line up from row to row; the state
    /// column takes the rest of the width.
    /// </summary>
    private const float KeyWidth = 200f;
    private const float OwnerWidth = 160f;

    /// <summary>
    /// Shared by Refresh, Tick and the Tab. It is only ever replaced as a whole and never changed
    /// in place, so a reader that holds the reference sees one consistent capture.
    /// </summary>
    private static MapDebugSnapshot snapshot;
    private static bool tabShown;
    private static bool overlay;
    /// <summary>
    /// Starts at negative infinity so the first age test cannot hold back a capture.
    /// </summary>
    private static float capturedAtTime = float.NegativeInfinity;

    /// <summary>Recaptures the snapshot when it is on screen and older than the refresh period.</summary>
    internal static void Refresh()
    {
        // When neither the tab nor the overlay is showing, nothing is captured at all, so the
        // registries are not walked on every frame.
        if (!tabShown && !overlay)
            return;
        // For example, with a capture at 10.2 s, a call at 10.6 s keeps it because 0.4 < 0.5,
        // while a call at 10.7 s recaptures. A null snapshot skips this check, which is how Shown
        // forces a fresh capture.
        if (snapshot != null && Time.unscaledTime - capturedAtTime < RefreshSeconds)
            return;
        capturedAtTime = Time.unscaledTime;
        snapshot = Capture();
    }

    /// <summary>Draws the overlay line; a no-op until the tab switches the overlay on.</summary>
    internal static void Tick()
    {
        // The overlay can be on before any capture exists; until Refresh runs, nothing is drawn.
        if (!overlay || snapshot == null)
            return;
        string text = "Map: " + (snapshot.CurrentKey ?? "(none)") + "  " + snapshot.Activity
            + "  elements: " + snapshot.LiveElements.Count;
        GUI.Box(new Rect(8f, 8f, 520f, 24f), text);
    }

    /// <summary>
    /// Builds a new snapshot from the world and every registry, reading each one once. Activity is
    /// chosen in order: no world, then no open map, then prepared (playing) or not prepared
    /// (loading).
    /// </summary>
    internal static MapDebugSnapshot Capture()
    {
        Map2d current = CLAPI.Game.World.CurrentMap;
        string currentKey = current?.key;
        M2DBase world = M2DBase.Instance;
        // Copied to an array once so that Maps and Registrations are both built from the same
        // list.
        MapRegistry.Registered[] maps = MapRegistry.Maps.ToArray();
        return new MapDebugSnapshot
        {
            CurrentKey = currentKey,
            Activity = world == null ? "no world" : current == null ? "no map open" : current.prepared ? "playing" : "loading",
            CapturedAt = DateTime.Now,
            Maps = maps.Select(m => new MapDebugEntry
            {
                Key = m.Key,
                Owner = OwnerOf(m),
                Xml = m.Xml,
                Document = m.Document,
                IsCurrent = m.Key == currentKey,
                IsLoading = m.Key == currentKey && current != null && !current.prepared
            }).ToArray(),
            Registrations = maps.Select(m => new MapDebugRegistration
            {
                Key = m.Key,
                Owner = OwnerOf(m),
                Installed = MapRuntime.IsInstalled(m.Key)
            }).ToArray(),
            Routes = MapRegistry.Connections.Routes().Select(r => r.Map + "/" + r.Lp + " -> " + r.ToMap + "/" + r.ToLp).ToArray(),
            SkippedLinks = MapRegistry.SkippedLinks.ToArray(),
            Replacements = MapReplaceRegistry.Snapshot().Select(r => new MapDebugReplacement
            {
                Key = r.Key,
                Owner = r.Owner,
                Priority = r.Priority,
                State = r.IsDisposed ? "disposed" : ReferenceEquals(MapReplaceRegistry.WinnerOf(r.Key), r) ? "wins" : "outranked",
                ReplacesScript = r.ReplacesScript,
                LastError = r.LastError
            }).ToArray(),
            ElementKinds = MapElementRegistry.Registered.Select(r => r.Prefix + " (" + r.ModName + ")").ToArray(),
            LiveElements = current == null ? Array.Empty<string>()
                : MapElementRegistry.LiveElements(current).Select(e => e.Key + ": " + e.GetType().FullName).ToArray(),
            ScriptBindings = MapScriptRegistry.Snapshot().Select(b => "#" + b.Id + " " + b.MapKey + " " + b.Trigger
                + (b.LpKey == null ? "" : " " + b.LpKey) + " (" + b.Owner + ") hits " + b.HitCount
                + (b.LastError == null ? "" : " error: " + b.LastError)).ToArray()
        };
    }

    /// <summary>
    /// Falls back to the assembly's simple name when the owner assembly has no mod name.
    /// </summary>
    private static string OwnerOf(MapRegistry.Registered map)
    {
        return Loader.ModulesAPI.ModNameOf(map.Owner) ?? map.Owner.GetName().Name;
    }

    /// <summary>The Map tab of the debug window.</summary>
    internal sealed class Tab : IDebugTab
    {
        public string Title
            => "Map";

        public bool Available
            => true;

        /// <summary>
        /// Clearing the snapshot makes the following Refresh capture at once, instead of showing
        /// data up to half a second old.
        /// </summary>
        public void Shown()
        {
            tabShown = true;
            snapshot = null;
            Refresh();
        }

        /// <summary>
        /// Only the tab flag is cleared; if the overlay is on, Refresh keeps capturing for it.
        /// </summary>
        public void Hidden()
        {
            tabShown = false;
        }

        public void Draw()
        {
            if (GUILayout.Button(overlay ? "Overlay: on" : "Overlay: off", GUILayout.Width(120f)))
                overlay = !overlay;
            // Read into a local so the whole draw uses one snapshot.
            MapDebugSnapshot shown = snapshot;
            if (shown == null)
            {
                GUILayout.Label("Collecting…");
                return;
            }
            GUILayout.Label("Current map: " + (shown.CurrentKey ?? "(none)") + " — " + shown.Activity
                + " (at " + shown.CapturedAt.ToString("HH:mm:ss") + ")");

            Section(".cmap maps", shown.Registrations.Count);
            foreach (MapDebugRegistration r in shown.Registrations)
                Row(r.Key, r.Owner, r.Installed ? "installed" : "not installed");
            // Size and layer details are shown only when the open map is a registered .cmap map
            // whose Document is set.
            MapDebugEntry open = shown.Maps.FirstOrDefault(m => m.IsCurrent);
            if (open?.Document != null)
                GUILayout.Label("Open .cmap map: " + open.Document.Width + "x" + open.Document.Height + ", "
                    + open.Document.Layers.Count + " layer(s), " + open.Document.Layers.Sum(l => l.Elements.Count) + " element(s)"
                    + (open.IsLoading ? ", loading" : ""));

            Lines("Routes", shown.Routes);
            Lines("Skipped links", shown.SkippedLinks);

            Section("Replacements", shown.Replacements.Count);
            foreach (MapDebugReplacement r in shown.Replacements)
                Row(r.Key, r.Owner, r.State + ", priority " + r.Priority + (r.ReplacesScript ? ", script" : "")
                    + (r.LastError == null ? "" : ", error: " + r.LastError));

            Lines("Element kinds", shown.ElementKinds);
            Lines("Live elements", shown.LiveElements);
            Lines("Map events", shown.ScriptBindings);
        }

        private static void Section(string title, int count)
        {
            GUILayout.Space(6f);
            GUILayout.Label(title + ": " + count);
        }

        private static void Row(string key, string owner, string state)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(key, GUILayout.Width(KeyWidth));
            GUILayout.Label(owner ?? "", GUILayout.Width(OwnerWidth));
            GUILayout.Label(state, GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();
        }

        private static void Lines(string title, IReadOnlyList<string> lines)
        {
            Section(title, lines.Count);
            foreach (string line in lines)
                GUILayout.Label("  " + line);
        }
    }
}
