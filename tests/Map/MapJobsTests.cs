/*
 * The map jobs on the live game, driven by the sample mod's maps (tests/SampleMod/Maps.cs): the
 * scan at boot accepts the .cmap maps that parse and reports the one that does not, keeps the good
 * links and reports and drops the one to a missing map, and refuses element prefixes that start
 * with Exit or clash with the game's own.
 */
using System;
using System.Linq;
using System.Reflection;
using CradleLoader.Errors;
using CradleLoader.Map.Elements;
using CradleLoader.Map.Internal;
using Xunit;

namespace CradleLoader.Tests.Map
{
    [Collection("live game")]
    public class MapJobsTests
    {
        private readonly LiveGame game;

        public MapJobsTests(LiveGame game) => this.game = game;

        internal static Type Sample(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == "SampleMod").GetType("SampleMod." + name, true);

        internal static string[] ContentErrors(string owner) =>
            ErrorLog.Entries.Where(e => e.Type == ErrorLog.ContentType && e.Owner == owner).Select(e => e.Message).ToArray();

        [Fact]
        public void BootRegistersTheSampleMapsAndReportsTheBrokenOne()
        {
            Assert.Equal(new[] { "sample_field", "sample_flat", "sample_meadow" }, MapRegistry.Maps.Select(m => m.Key).ToArray());
            Assert.Contains(ContentErrors("Sample"), m => m.Contains("SampleBrokenMap") && m.Contains("does not parse") && m.Contains("<tree>"));
        }

        [Fact]
        public void BootKeepsTheGoodLinksAndReportsAndDropsTheLinkToAMissingMap()
        {
            Assert.Equal(2, MapRegistry.Connections.Links.Count);
            Assert.Equal("sample_meadow", MapRegistry.FindRoute("sample_field", "ExitR_east").ToMap);
            Assert.Equal("sample_field", MapRegistry.FindRoute("sample_meadow", "ExitL_east").ToMap);
            Assert.Null(MapRegistry.FindRoute("sample_meadow", "ExitT_sky"));
            Assert.Contains(ContentErrors("Sample"), m => m.Contains("Skipped connection") && m.Contains("'sample_nowhere' is not in the project"));
        }

        [Fact]
        public void BootRegistersTheLanternElementAndRefusesBadPrefixes()
        {
            Assert.Equal(new[] { "Lantern" }, MapElementRegistry.Registered.Select(r => r.Prefix).ToArray());
            Assert.Equal(new[] { "color", "level" }, MapElementRegistry.Registered[0].Params.Select(p => p.Key).ToArray());
            string[] errors = ContentErrors("Sample");
            Assert.Contains(errors, m => m.Contains("ExitLamp") && m.Contains("cannot start with Exit"));
            Assert.Contains(errors, m => m.Contains("FakeTreasure") && m.Contains("vanilla prefix 'Treasure'"));
        }
    }
}
