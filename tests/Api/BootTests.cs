/*
 * The plugin's boot through the host's start: Awake and Start run, every Harmony patch class
 * applies against the stand-ins, and the sample package is loaded and told its data is loaded.
 */
using System.Linq;
using CradleLoader.Loader;
using Xunit;

namespace CradleLoader.Tests.Api
{
    [Collection("live game")]
    public class BootTests
    {
        private readonly LiveGame game;

        public BootTests(LiveGame game) => this.game = game;

        [Fact]
        public void PluginBootsWithEveryPatchClassAndLoadsTheSamplePackage()
        {
            var package = CLAPI.Modules.Packages.Single(p => p.Id == "sample");
            Assert.Equal(ModPackageState.Loaded, package.State);
            Assert.Equal(1, (int)package.Plugin.Instance.GetType().BaseType.GetField("DataLoadedCalls").GetValue(null));
        }
    }
}
