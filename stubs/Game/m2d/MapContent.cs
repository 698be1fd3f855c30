/* Stand-in for the game's map content and map events. Opening a map reads its body once (readMapBody; a body
 * handed to prepareBodyByteArray in the plain "TMAP" layout the loader writes gives the map its layers, its chip
 * and picture image names and its label points, made through the world's label point factory, with their comment
 * lines as metadata) and builds its event container from readMapEventContent: load blocks run on every entry,
 * stand and check blocks become event items on their %DEFINE_ON_POINT label point, named by the "___ name ___"
 * comment above the block. Once a frame the player stepping into an event item's area runs its stand script,
 * the check key (IN.check_pd) runs its check script, and walking out through an edge exit (ExitL/T/R/B_<name>)
 * asks WholeMapItem.getDepertureRect where it leads and lands on the other map's opposite exit. The scripts go on
 * the event stack, which the game scene's frame reads. Plain data; nothing is drawn. */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using XX;
using evt;
using nel;

namespace m2d
{
    public partial class Map2d
    {
        /// <summary>The chip and picture image names the body placed, in body order.</summary>
        public readonly List<string> Achip_image = new List<string>();
        public readonly List<M2MapLayer> ALay = new List<M2MapLayer>();
        private bool body_read;
        private string load_script;

        /// <summary>Reads the body once and the event script whenever the container is missing; stacks the load script.</summary>
        internal void prepareContent()
        {
            if (!body_read) { body_read = true; M2D?.readMapBody(this); }
            if (EVC == null)
            {
                getEventContainer();
                load_script = null;
                readEventScript(M2D?.readMapEventContent(key));
            }
            if (!string.IsNullOrEmpty(load_script)) MapEventRunner.stack("%LOAD_" + key, load_script);
        }

        /// <summary>The "TMAP" body: layers with their chips, pictures and label points (gradations, sub-maps and joints are read past).</summary>
        internal void readBody(byte[] body)
        {
            if (body == null || body.Length < 8 || Encoding.ASCII.GetString(body, 0, 4) != "TMAP") return;
            using BinaryReader R = new BinaryReader(new MemoryStream(body), new UTF8Encoding(false));
            R.ReadBytes(4);
            if (R.ReadInt32() != 1) return;
            R.ReadString(); R.ReadInt32(); R.ReadInt32(); R.ReadBytes(4); R.ReadString(); R.ReadByte();
            for (int n = R.ReadInt32(); n > 0; n--) R.ReadString();
            for (int n = R.ReadInt32(); n > 0; n--) R.ReadString();
            for (int n = R.ReadInt32(); n > 0; n--) { R.ReadByte(); R.ReadBytes(16); }
            ALp.Clear(); ALay.Clear(); Achip_image.Clear();
            M2LabelPoint.FnCreateLp Fn = (M2D as NelM2DBase)?.FnCreateLp;
            for (int l = R.ReadInt32(); l > 0; l--)
            {
                M2MapLayer Lay = new M2MapLayer(this, R.ReadString());
                ALay.Add(Lay);
                R.ReadBoolean(); R.ReadBytes(4); R.ReadString();
                for (int n = R.ReadInt32(); n > 0; n--)
                {
                    R.ReadBoolean(); Achip_image.Add(R.ReadString());
                    R.ReadBytes(8); R.ReadInt32(); R.ReadBoolean(); R.ReadSingle(); R.ReadInt32(); R.ReadInt32();
                }
                for (int n = R.ReadInt32(); n > 0; n--)
                {
                    string lp_key = R.ReadString();
                    float x = R.ReadSingle(), y = R.ReadSingle(), w = R.ReadSingle(), h = R.ReadSingle();
                    R.ReadSingle(); R.ReadSingle(); R.ReadString();
                    string comment = R.ReadString();
                    M2LabelPoint Lp = Fn?.Invoke(lp_key, Lay) ?? new M2LabelPoint(lp_key, ALp.Count, Lay);
                    Lp.x = x; Lp.y = y; Lp.w = w; Lp.h = h;
                    Lp.Meta = new NDic<string[]>();
                    foreach (string line in comment.Replace("\r", "").Split('\n'))
                    {
                        string[] Acell = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (Acell.Length > 0) Lp.Meta[Acell[0]] = Acell[1..];
                    }
                    addPoint(Lp);
                }
                for (int n = R.ReadInt32(); n > 0; n--)
                {
                    R.ReadString(); R.ReadBytes(16 + 2 + 8 + 2);
                    for (int f = 0; f < 3; f++) R.ReadBytes(R.ReadInt32() * 4);
                }
                for (int n = R.ReadInt32(); n > 0; n--) { R.ReadString(); R.ReadBytes(32 + 3 + 12); }
                for (int n = R.ReadInt32(); n > 0; n--) { R.ReadBytes(8 + 4 + 1); R.ReadBytes(R.ReadInt32() * 12); }
            }
        }

        private static readonly Regex RegBlock = new Regex(@"^(load|stand|check)\s*=\s*\{$");
        private static readonly Regex RegLabel = new Regex(@"^/\*\s*_+\s*(\S+)\s*_+\s*\*/$");

        /// <summary>The map's EV script: load blocks at map level, stand/check blocks on their point.</summary>
        internal void readEventScript(string script)
        {
            if (string.IsNullOrEmpty(script)) return;
            string point = null, label = null, block = null;
            M2EventItem Last = null;
            StringBuilder Body = new StringBuilder();
            foreach (string raw in script.Replace("\r", "").Split('\n'))
            {
                string line = raw.Trim();
                Match M;
                if (block != null)
                {
                    if (line != "}") { Body.Append(line).Append('\n'); continue; }
                    if (block == "load") load_script += Body.ToString();
                    else
                    {
                        string ev_key = label ?? point;
                        Last = EVC.Get(ev_key) ?? EVC.CreateAndAssignT<M2EventItem>(ev_key);
                        Last.setToArea(point == null ? null : getPoint(point, true));
                        Last.assign(block.ToUpperInvariant(), Body.ToString(), true);
                    }
                    block = null; label = null;
                }
                else if (line.StartsWith("%DEFINE_ON_POINT")) { point = line.Length > 16 ? line.Substring(16).Trim() : null; if (point == "") point = null; }
                else if (line.StartsWith("%CHECK_DESC") && Last != null) Last.check_desc_name = line.Substring(11).Trim();
                else if ((M = RegLabel.Match(line)).Success) label = M.Groups[1].Value;
                else if ((M = RegBlock.Match(line)).Success) { block = M.Groups[1].Value; Body.Clear(); }
            }
        }

        /// <summary>Stand scripts on stepping into an item's area, check scripts on the check key while inside.</summary>
        internal void runPlayerEvents(bool check)
        {
            if (EVC == null || Pr == null) return;
            foreach (M2EventItem Ev in EVC.items())
            {
                bool inside = Ev.Area != null && Ev.Area.containsPlayer(Pr);
                if (inside && !Ev.player_inside && Ev.OCmd.TryGetValue("STAND", out string stand)) MapEventRunner.stack(Ev.key, stand);
                if (inside && check && Ev.OCmd.TryGetValue("CHECK", out string chk)) MapEventRunner.stack(Ev.key, chk);
                Ev.player_inside = inside;
            }
        }
    }

    public partial class M2LabelPoint
    {
        /// <summary>Whether the player's rectangle (in tiles) overlaps this point (in pixels).</summary>
        internal bool containsPlayer(M2Mover Pr) =>
            Pr.mright * CLEN > x && Pr.mleft * CLEN < right && Pr.mbottom * CLEN > y && Pr.mtop * CLEN < bottom;
    }

    public partial class M2EventItem { internal bool player_inside; }

    public partial class M2EventContainer { internal M2EventItem[] items() => AEv.ToArray(); }

    public partial class M2DBase
    {
        private static readonly Regex RegEdge = new Regex(@"^Exit([LTRB])_(.+)$");
        private readonly WholeMapItem WholeMap = new WholeMapItem();

        /// <summary>The player walking outward through an edge exit of the current map leaves for the map it leads to.</summary>
        internal void runEdgeExits()
        {
            Map2d Mp = curMap;
            M2MoverPr Pr = Mp?.Pr;
            if (Pr == null) return;
            foreach (M2LabelPoint Lp in Mp.labelPoints())
            {
                Match M = RegEdge.Match(Lp.key ?? "");
                if (!M.Success || !Lp.containsPlayer(Pr)) continue;
                int aim = "LTRB".IndexOf(M.Groups[1].Value[0]);
                bool outward = aim == 0 ? Pr.vx < 0 : aim == 2 ? Pr.vx > 0 : aim == 1 ? Pr.vy < 0 : Pr.vy > 0;
                if (!outward) continue;
                WholeMapItem.WMTransferPoint.WMRectItem Rect = WholeMap.getDepertureRect(Mp, aim, M.Groups[2].Value);
                if (Rect?.Mp == null) return;
                changeMap(Rect.Mp);
                Pr.setToLabelPt("Exit" + "RBLT"[aim] + "_" + Rect.key);
                return;
            }
        }
    }

    /// <summary>Once a frame, the current map's player events and edge exits; scripts go on the event stack.</summary>
    internal static class MapEventRunner
    {
#pragma warning disable CA2255 // the game's event pass runs with its frame
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Hook() => EngineLoop.GuiPass += Frame;

        internal static void stack(string name, string script)
        {
            EvReader R = new EvReader(name);
            R.parseText(script);
            EV.stackReader(R);
        }

        private static void Frame()
        {
            if (M2DBase.Instance is M2DBase M2D && M2D.curMap is Map2d Mp && !Mp.closed)
            {
                M2Physics.Step();
                Mp.runPlayerEvents(IN.check_pd);
                M2D.runEdgeExits();
            }
            IN.check_pd = false;
        }
    }
}

namespace XX
{
    public static partial class IN
    {
        /// <summary>The check key pushed down this frame.</summary>
        public static bool check_pd;
    }
}
