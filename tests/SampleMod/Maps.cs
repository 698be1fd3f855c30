/*
 * The sample mod's maps and windows: two .cmap maps joined by a .cmapc link file (an edge exit
 * both ways, a door one way, and a link to a map nobody has), a map whose XML does not parse, map
 * events on the field's label points, a map of no width, a map element class with parameters and two whose prefixes
 * are refused (the first shows the golem's wave pose), and a CUI window registered by attribute with a bound label and list.
 */
using System;
using System.Collections.ObjectModel;
using CradleLoader.Map;
using CradleLoader.Map.Elements;
using CradleLoader.Map.Scripts;
using CradleLoader.UI;
using nel;
using XX;

namespace SampleMod
{
    [CLCmap]
    public static class SampleField
    {
        public static string Xml => @"<cmap version=""1"" key=""sample_field"" width=""12"" height=""8"" background=""#203040"">
  <comment>The sample mod's field.</comment>
  <layer name=""base"" key=""true"">
    <chip image=""grass"" x=""0"" y=""7"" id=""1""/>
    <picture image=""res:Maps/Sign.png"" x=""2"" y=""5""/>
    <lp key=""start"" x=""28"" y=""168"" width=""28"" height=""28""/>
    <lp key=""spot"" x=""112"" y=""168"" width=""28"" height=""28""/>
    <lp key=""Lantern_a"" x=""168"" y=""168"" width=""28"" height=""28"" comment=""color red&#10;level 3""/>
    <lp key=""ExitR_east"" x=""308"" y=""140"" width=""28"" height=""56""/>
    <lp key=""ExitD_cellar"" x=""224"" y=""168"" width=""28"" height=""28""/>
  </layer>
</cmap>";
    }

    [CLCmap]
    public static class SampleMeadow
    {
        public static string Xml => @"<cmap version=""1"" key=""sample_meadow"" width=""10"" height=""8"">
  <layer name=""base"" key=""true"">
    <lp key=""ExitL_east"" x=""0"" y=""140"" width=""28"" height=""56""/>
    <lp key=""arrive"" x=""140"" y=""168"" width=""28"" height=""28""/>
    <lp key=""ExitT_sky"" x=""140"" y=""0"" width=""56"" height=""28""/>
  </layer>
  <script>#&lt; meadow &gt;</script>
</cmap>";
    }

    /// <summary>Not .cmap: an element the format does not know.</summary>
    [CLCmap]
    public static class SampleBrokenMap
    {
        public static string Xml => @"<cmap version=""1"" key=""sample_broken"" width=""4"" height=""4""><tree x=""1""/></cmap>";
    }

    /// <summary>.cmap, but a map of no width: it does not validate.</summary>
    [CLCmap]
    public static class SampleFlatMap
    {
        public static string Xml => @"<cmap version=""1"" key=""sample_flat"" width=""0"" height=""4""/>";
    }

    [CLCmapConnections]
    public static class SampleLinks
    {
        public static string Xml => @"<cmapc version=""1"">
  <link map=""sample_field"" lp=""ExitR_east"" toMap=""sample_meadow"" toLp=""ExitL_east""/>
  <link map=""sample_field"" lp=""ExitD_cellar"" toMap=""sample_meadow"" toLp=""arrive"" oneWay=""true""/>
  <link map=""sample_meadow"" lp=""ExitT_sky"" toMap=""sample_nowhere"" toLp=""ExitB_ground"" oneWay=""true""/>
</cmapc>";
    }

    public static class SampleMapEvents
    {
        public static int Entered, Checked;

        [CLMapEvent("sample_field", MapEventTrigger.Enter)]
        public static void OnEnterField(MapEventContext context) => Entered++;

        [CLMapEvent("sample_field", MapEventTrigger.Check, "spot", CheckDescription = "Look")]
        public static void OnCheckSpot(MapEventContext context) => Checked++;

        [CLMapEvent("sample_field", MapEventTrigger.Stand, "ghost")]
        public static void OnGhost(MapEventContext context) { }
    }

    [CLMapElement("Lantern", DisplayName = "Lantern", Category = "Sample")]
    public class Lantern : MapElement
    {
        public static Lantern Last;
        public int Entered, Left, PlayerEntered;

        [CLElementParam("color")] public string Color { get; set; }
        [CLElementParam("level")] public int Level { get; set; }

        protected override void OnEnter() { Entered++; Last = this; SetAppearance(SampleNpcs.Golem(), "wave", false); }
        protected override void OnLeave() => Left++;
        protected override void OnPlayerEnter() => PlayerEntered++;
    }

    [CLMapElement("ExitLamp")]
    public class ExitLamp : MapElement { }

    [CLMapElement("Treasure")]
    public class FakeTreasure : MapElement { }

    public sealed class SampleWindowModel : CuiViewModel
    {
        private string greeting = "hello";
        public string Greeting { get => greeting; set => Set(ref greeting, value); }
        public ObservableCollection<string> Entries { get; } = new ObservableCollection<string>();
    }

    [CUIAutoRegistration]
    public sealed class SampleWindow : ICUI
    {
        public static int Builds;
        public static readonly SampleWindowModel Model = new SampleWindowModel();
        public static FillBlock Label;

        public string Name => "sample_window";

        public UiBoxDesigner GetUIWindow(UiBoxDesignerFamily source)
            => source.Create("SampleWindow", 0f, 0f, 300f, 200f, -1, 30f, UiBoxDesignerFamily.MASKTYPE.FULL);

        public void BuildUI(UiBoxDesigner designer)
        {
            Builds++;
            CuiBinder b = CuiBinder.Begin(this, designer);
            Label = designer.addP(new DsnDataP { text = Model.Greeting }, false);
            b.Text(Label, Model, nameof(SampleWindowModel.Greeting), () => Model.Greeting);
            foreach (string entry in Model.Entries) designer.addP(new DsnDataP { text = entry }, true);
            b.Items(Model, nameof(SampleWindowModel.Entries), () => Model.Entries);
            b.Complete();
        }
    }
}
