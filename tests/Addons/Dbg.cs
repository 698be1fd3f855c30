using System.Linq;
using Xunit;
using Xunit.Abstractions;
namespace CradleLoader.Tests.Addons
{
    [Collection("live game")]
    public class Dbg
    {
        private readonly LiveGame game; private readonly ITestOutputHelper o;
        public Dbg(LiveGame game, ITestOutputHelper o) { this.game = game; this.o = o; }
        [Fact]
        public void Dump()
        {
            TemporaryWorld.Load(game);
            foreach (var e in CradleLoader.Errors.ErrorLog.Entries) o.WriteLine("ERR " + e.Context + " | " + e.Message);
            foreach (var e in CradleLoader.Crafting.CraftRegistry.Entries) o.WriteLine("CE " + e.Key + " " + e.State + " " + e.Reason);
            foreach (var r in nel.RCP.ARp) o.WriteLine("R " + r.key);
            o.WriteLine("catalog " + (CradleLoader.Addons.CLAddonsAPI.Catalog?.Items.Count));
            Assert.True(false);
        }
    }
}
