using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using ClassObeliskHost;
using Xunit;

namespace ClassObeliskTests
{
    /// <summary>The two other plug-ins load only in a host of their own (--with-compat), so the shared host stays without them.</summary>
    [Collection("host")]
    public class CompatTests
    {
        private readonly HostFixture _host;
        public CompatTests(HostFixture host) { _host = host; }

        private string RunCompatHost(string name, params string[] lines) =>
            HostFixture.RunProcess(Path.Combine(_host.Root, name), "--with-compat", lines);

        [Fact]
        public void BetterArcheryRetrievalIsOffWhileTheArrowRulesAreOnAndItsFileKeepsThePlayersValue()
        {
            string output = RunCompatHost("j39", "archery save", "config Arrow Rules false", "archery", "archery false",
                "config Arrow Rules true", "config Arrow Rules false", "archery");
            var seen = Regex.Matches(output, @"live (\w+); its file modauthor\.mods\.betterarchery\.cfg: Retrievable Arrows = (\w+)")
                .Select(m => m.Groups[1].Value + " " + m.Groups[2].Value);
            // on: off, file true; off: back; the player turns it off; the rules on and off again leave it off
            Assert.Equal(new[] { "False true", "True true", "False false", "False false" }, seen);
        }

        [Fact]
        public void TheHeadLatchReleasesWhileTurningLendsOnLandingAndLeavesAtRest()
        {
            string output = RunCompatHost("j40", "equip Bow", "tick 30", "cmd bowtest StartRecording", "tick 3", "turn 60 6", "tick 5",
                "jump", "tick 30", "cmd bowtest Recorded true", "cmd bowtest Describe", "scene Player");
            var actions = Regex.Matches(output, @"\d\.\d\d[ga](Lv|Re|Ld)").Select(m => m.Groups[1].Value);
            string runs = string.Join(" ", actions.Where((a, i) => i == 0 || a != actions.ElementAt(i - 1)));
            Assert.Equal("Lv Re Lv Ld Lv", runs);
            Assert.Matches(@"head latch: installed, held open 9 frames, lent \d+ frames, led [1-9]\d* frames", output);
            Assert.Single(Regex.Matches(output, @"^  Visual ", RegexOptions.Multiline)); // one rig
        }

        private static object Rules(string method, params object[] args) =>
            typeof(ClassObeliskMod).Assembly.GetType("ValheimClassObelisk.View.HeadLatchRules")
                .GetMethod(method, BindingFlags.Static | BindingFlags.Public).Invoke(null, args);

        [Theory]
        [InlineData(true, 5f, true, true, "Release")]   // turning releases, whatever else holds
        [InlineData(false, 0.2f, true, true, "Leave")]  // past the landing settle: left held
        [InlineData(false, 0.1f, true, true, "Lend")]   // landing over a good reading and a settled pose
        [InlineData(false, 0.1f, true, false, "Release")]
        [InlineData(false, 0.1f, false, true, "Release")]
        public void HeadLatchDecision(bool turning, float sinceAirborne, bool goodKnown, bool poseSettled, string expected)
        {
            Assert.Equal(expected, Rules("Decide", turning, sinceAirborne, 0.2f, goodKnown, poseSettled).ToString());
        }

        [Theory]
        [InlineData(-30f, 0.2f, -18f)] // the turn made in the time
        [InlineData(10f, 0.2f, 10f)]   // no further than the aim
        [InlineData(-60f, 1f, -20f)]   // no further than the neck
        [InlineData(30f, 0f, 0f)]      // no time, no lead
        public void HeadLead(float toAim, float seconds, float expected)
        {
            Assert.Equal(expected, (float)Rules("Lead", toAim, seconds, 90f, 20f), 4);
        }
    }
}
