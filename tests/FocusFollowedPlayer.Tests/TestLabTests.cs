/*
 * Runs the plugin's self test through TestLab: four newline-ended result lines, then a summary. It
 * also checks the featureRunning query hook and the reply for an unknown hook name.
 */
using KydlCore.Common;
using Xunit;

namespace FocusFollowedPlayer.Tests
{
    public class TestLabTests
    {
        [Fact]
        public void TheTestLabRunsTheSelfTestAndTheQueryHooks()
        {
            new World().Start();
            string report = TestLab.Run("FocusFollowedPlayer.selftest");
            Assert.Equal(4, report.Split('\n').Length - 1);
            Assert.EndsWith("self test: 4 pass, 0 fail, 0 skip", report);
            Assert.Equal("True", TestLab.Run("FocusFollowedPlayer.featureRunning", "follow"));
            Assert.Equal("False", TestLab.Run("FocusFollowedPlayer.featureRunning", "nothing"));
            Assert.Equal("no such hook: FocusFollowedPlayer.nothing", TestLab.Run("FocusFollowedPlayer.nothing"));
        }
    }
}
