using System;
using System.IO;
using Xunit;

namespace LegendOnlineCefClient.Tests
{
    public class ProbeTests
    {
        static ProbeTests()
        {
            // A fresh local application-data folder, so UserDataDir is new on every run.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "probe-tests-" + Guid.NewGuid().ToString("N")));
        }

        // game.example is left unmapped, so the page never loads.
        [Fact]
        public void An_unreachable_game_site_is_reported_as_LoadFailed()
        {
            string dir = Path.Combine(Path.GetTempPath(), "probe-" + Guid.NewGuid().ToString("N"));
            CloudflareProbe.RunAndReport(dir, false);
            Assert.Equal(
                "Verdict: LoadFailed\nUsedProxy: False\nURL: https://game.example/\nNotes: LoadError fired for the main frame.\nHTML saved to: (not saved)\n",
                File.ReadAllText(Path.Combine(dir, "probe-result.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "probe-result.html")));
        }

        // Under Mono the proxy run stops at the root certificate, which Mono cannot make; the
        // report is written all the same.
        [Fact]
        public void A_proxy_run_that_throws_is_reported_with_the_exception()
        {
            string dir = Path.Combine(Path.GetTempPath(), "probe-" + Guid.NewGuid().ToString("N"));
            CloudflareProbe.RunAndReport(dir, true);
            Assert.StartsWith(
                "Verdict: LoadFailed\nUsedProxy: True\nURL: \nNotes: Threw TypeLoadException: ",
                File.ReadAllText(Path.Combine(dir, "probe-result.txt")));
        }
    }
}
