/*
 * The plugin's boot through the host's start: Awake and Start run, every Harmony patch class
 * applies against the stand-ins, and the sample package is loaded and told its data is loaded;
 * no patch class, Start step or per-frame step reports an error, and each frame pumps the session.
 */
using System.Linq;
using CradleLoader.Errors;
using CradleLoader.Infra;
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

        [Fact]
        public void NoPatchClassStartStepOrFrameStepReportsAnErrorAndEachFramePumpsTheSession()
        {
            var ran = 0;
            CallbackRuntime.Enqueue(() => ran++);
            game.Frames(2);

            Assert.Equal(1, ran);
            var steps = new[]
            {
                "registering [CLSaveData] classes", "initializing Res", "registering .clang texts", "adding the mod management button",
                "initializing UI", "initializing Addons", "initializing Magic", "initializing Map", "initializing Particles", "initializing AI",
                "scanning [CLEventCommand] methods", "scanning [CLCmap] and [CLCmapConnections] classes", "scanning [CLCraftTable] classes",
                "scanning [CLSetting] declarations", "notifying mod packages that data is loaded", "starting the update check",
                "GameSessionRuntime.Pump", "Magic.Update", "Map.Update", "GameSessionRuntime.PumpLate", "Drawing follow", "Map.LateUpdate",
            };
            Assert.DoesNotContain(ErrorLog.Entries, e => e.Context != null && (e.Context.StartsWith("applying patch ") || steps.Contains(e.Context)));
        }
    }
}
