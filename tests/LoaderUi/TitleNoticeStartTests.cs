/*
 * Issue 5, job 5 across two starts of the game: with a package that cannot load, the title first
 * shows the modded-environment warning, then (once it is acknowledged) the load problems, then an
 * available update; the acknowledged warning does not show again at the next start.
 */
using System.IO;
using Xunit;

namespace CradleLoader.Tests.LoaderUi
{
    public class TitleNoticeStartTests
    {
        private const string Notices = "get CradleLoader.Title.CLModWarning.Instance.Page\nget CradleLoader.Title.CLModLoadNotice.Instance.Page\n";

        [Fact]
        public void NoticesFollowEachOtherAndTheWarningShowsOnce()
        {
            using var folder = new GameFolder();
            folder.Pack("needy", new System.Collections.Generic.Dictionary<string, byte[]>
            {
                ["About/About.xml"] = System.Text.Encoding.UTF8.GetBytes(GameFolder.About("needy", "1.0.0", null, ("absent", null))),
            });
            string output = folder.Start(Notices
                + "call CradleLoader.Title.CLModWarning.Instance.Confirm\n" + Notices
                + "set CradleLoader.Title.CLModLoadNotice.Instance.acknowledged true\nset CradleLoader.Infra.UpdateCheck.Available true\n"
                + "get CradleLoader.Title.CLUpdateNotice.Instance.Page\n");
            Assert.Contains("| \"-cl_mod_warning\" (Designer)\n| null\n| (done)\n| null\n| \"-cl_mod_load_notice\" (Designer)\n", output.Replace("\r", ""));
            Assert.Contains("| \"-cl_update_notice\" (Designer)", output);
            Assert.Contains("ModEnvironmentWarningAcknowledged = true", File.ReadAllText(Path.Combine(folder.Root, "BepInEx", "config", "CradleLoader", "_cl_notice.cfg")), System.StringComparison.OrdinalIgnoreCase);

            output = folder.Start(Notices);
            Assert.Contains("| null\n| \"-cl_mod_load_notice\" (Designer)\n", output.Replace("\r", ""));
        }
    }
}
