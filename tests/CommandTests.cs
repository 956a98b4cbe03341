/*
 * Drives the shared booted host through its "cmd" console lines and checks the text each debug
 * helper prints, including the answers for a method name found in more than one class and for
 * wrong arguments. It then counts the arrows in the "weight" listing before and after a scripted
 * bow shot, to see that exactly one arrow leaves.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ClassObeliskTests
{
    [Collection("host")]
    public class CommandTests
    {
        private readonly HostFixture _host;
        public CommandTests(HostFixture host) { _host = host; }

        [Fact]
        public void DebugHelpersAnswerFromTheGameConsole()
        {
            Assert.Contains("[console] BONEBREAKER_DAMAGE_BONUS rule=Linear base=0.08 scaled=0.08", _host.Do("cmd stars DebugScaled BONEBREAKER_DAMAGE_BONUS 0.08"));
            Assert.Contains("[console] shocked targets=", _host.Do("cmd perkfx ShockedDebuff.DebugState"));
            Assert.Contains("DebugState is in more than one class: ShadowVeil.DebugState", _host.Do("cmd perkfx DebugState"));
            Assert.Contains("[console] buildings safe from own hits: False", _host.Do("cmd guard SetBuildingsSafe false"));
            Assert.Contains("[console] Loc.ForceLanguage = null", _host.Do("cmd loc ForceLanguage"));
            Assert.Contains("windstride head latch: not installed", _host.Do("cmd bowtest Describe"));
            Assert.Contains("wrong arguments for ClassStarManager.DebugScaled(String perkId, Single baseValue)", _host.Do("cmd stars DebugScaled x"));
            Assert.Contains("[console] no axe held", _host.Do("cmd classfx DebugEdge"));
            // The tick's output is put in front of the probe's and the tick runs first, so the
            // probe answers after one game frame and the assertion searches both outputs.
            Assert.Contains("[console] bits=0", _host.Do("tick 1") + _host.Do("cmd probe DripDebug"));
            Assert.Contains("ArrowWood (0.0, 0.0, 1.0) mesh arrow_wood_mesh", _host.Do("cmd marks ArrowTip.Describe"));
            // The bow test holds the attack through the frames the game runs: one arrow goes.
            int Arrows() => Regex.Matches(_host.Do("weight"), @"Arrow\w+ x(\d+)").Sum(m => int.Parse(m.Groups[1].Value));
            _host.Do("equip Bow"); _host.Do("equip ArrowWood");
            // Arrows() adds every count that follows an Arrow-named item, so "ArrowWood x20" with
            // "ArrowFire x5" gives 25, and the total covers whichever kind the bow draws.
            int before = Arrows();
            _host.Do("cmd bowtest Start 1.2 -1 0"); _host.Do("tick 80");
            // The count must drop by exactly one: no shot leaves it equal, and repeated shots
            // leave it lower.
            Assert.Equal(before - 1, Arrows());
        }
    }
}
