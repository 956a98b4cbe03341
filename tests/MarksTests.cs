/*
 * Checks how thrown spears, fired arrows and creature bodies are left in the world, through the
 * shared host's console. The pure rules (ArrowRules.Decide, BreakChance, ParseTable and
 * ReturnKind) are called by reflection. Each scenario calls Fresh with its own z spot, and MarksAt
 * keeps only the "marks" lines at that spot plus 4, so marks left by other tests are screened out.
 * A Random.InitState seed comes before each series of shots whose breaks are random. Config
 * changes are undone in finally blocks, because one host serves the whole run.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace ClassObeliskTests
{
    [Collection("host")]
    public class MarksTests
    {
        private readonly HostFixture _host;
        public MarksTests(HostFixture host) { _host = host; }

        private static readonly Assembly Plugin = typeof(ClassObeliskMod).Assembly;

        /// <summary>
        /// The shared player as each of these tests wants it, whatever others left: no class, empty hands (no
        /// fists), an empty pack, standing at (0, 0, SPOT) facing +z; creatures spawn at z = SPOT + 4.
        /// </summary>
        private static void Fresh(float spot)
        {
            Player me = Player.m_localPlayer;
            PlayerClassManager.SetPlayerDataDirectly(me.GetPlayerID(), new PlayerClassData());
            me.m_unarmedWeapon = null;
            me.UnequipItem(me.RightItem, false);
            me.UnequipItem(me.LeftItem, false);
            // ToList copies the items first, because the loop removes from the list it would
            // otherwise enumerate.
            foreach (ItemDrop.ItemData item in me.GetInventory().GetAllItems().ToList()) me.GetInventory().RemoveItem(item);
            // The identity rotation is what makes the player face +z, so creatures spawned at SPOT
            // + 4 stand ahead of it.
            me.transform.SetPositionAndRotation(new Vector3(0f, 0f, spot), Quaternion.identity);
        }

        /// <summary>
        /// Invariant formatting keeps a dot as the decimal separator, so the command reads "walk
        /// 12.5 3000" in every culture.
        /// </summary>
        private static string Walk(float x, float z) => FormattableString.Invariant($"walk {x} {z}");

        /// <summary>The lines of "marks" about what lies at z = SPOT + 4.</summary>
        private string MarksAt(float spot) => string.Join("\n", _host.Do("marks").Split('\n').Where(l => l.Contains(", " + (spot + 4f) + ")")));

        [Fact]
        public void AThrownSpearLodgesInACreatureAndHoldingUsePullsItOut()
        {
            // Each test stands at its own spot (2000, 2200, up to 3600), so marks that earlier
            // tests leave on the shared host lie elsewhere.
            Fresh(2000f);
            string thrown = _host.Do("spawn Troll m35", "equip SpearBronze", "throw m35");
            Assert.Contains("in hand: nothing, in the inventory: 0", thrown);
            Assert.Matches(@"made ClassFx_stuck @.* on Troll\(Clone\) holding ClassFx_stuck_part", thrown); // its copy shown
            Assert.Matches("creature m35 .* lodged revision [1-9]", _host.Do("marks"));
            // The inventory held 0 after the throw, so the "got 1 SpearBronze" that follows
            // holding use for 0.5 s is this spear coming back.
            string pulled = _host.Do("hold m35 0.5");
            Assert.Contains("$item_spear_bronze pulled out", pulled);
            Assert.Contains("got 1 SpearBronze", pulled);
        }

        [Fact]
        public void AThrownSpearStandsInSoftGroundGlancesOffStoneGlowsAndWithBalancedGripComesBack()
        {
            Fresh(2200f);
            _host.Do("equip SpearBronze");
            Assert.Contains("ClassFx_thrown_glow", _host.Do("throw ground"));
            Assert.Matches("thrown SpearBronze\\(Clone\\) @.* standing thrower 1001 glowing", _host.Do("tick 60", "marks"));
            _host.Do("put Rock_stone", "equip SpearBronze", "throw ground");
            Assert.Matches("thrown SpearBronze\\(Clone\\) @.* lying thrower 1001 glowing sliding", _host.Do("marks")); // off the stone
            _host.Do("class Lancer");
            // The level is given through the CO_AwardClassXP routed call with the total XP for
            // level 20, in the same way that HostFixture.Level50 gives level 50.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "CO_AwardClassXP", 1001L, "Lancer", XPConfigManager.GetTotalXPForLevel(20));
            _host.Do("equip SpearBronze", "throw ground");
            Assert.Contains("$item_spear_bronze returns to you!", _host.Do("tick 400")); // the recall timeout, 6 s
            Assert.Contains("in hand: SpearBronze", _host.Do("spawn Troll m36", "throw m36")); // flown back and re-equipped
            // The class is cleared again so that the shared player does not stay a Lancer.
            _host.Do("class none");
        }

        [Fact]
        public void AThrownSpearStandingInTheGroundIsDressedAgainAfterARestart()
        {
            Fresh(3600f);
            _host.Do("equip SpearBronze", "throw ground");
            // The z pattern 36… ties the match to the spear thrown at spot 3600, so the spear
            // re-created on restart is this test's spear.
            Assert.Matches(@"re-created SpearBronze\(Clone\) @\(0, [\d.]+, 36[\d.]+\) dressed standing kinematic glowing", _host.Do("restart"));
            Assert.Matches(@"thrown SpearBronze\(Clone\) @\(0, [\d.]+, 36[\d.]+\) standing thrower 1001 glowing", _host.Do("tick 60", "marks"));
        }

        [Fact]
        public void AnArrowStandsInSoftGroundAndOffStoneBouncesOrBreaks()
        {
            Fresh(2400f);
            _host.Do("equip Bow", "equip ArrowFlint");
            // The seed fixes which of the random breaks happen, so the three stone shots below
            // give the same outcome on every run.
            UnityEngine.Random.InitState(31);
            string soft = _host.Do("shoot ground", "tick 60", "marks");
            Assert.Matches("arrow ArrowFlint\\(Clone\\) @.* standing", soft);
            string stone = _host.Do("put Rock_stone", "shoot ground", "shoot ground", "shoot ground");
            Assert.Contains("ClassFx_arrow_snap", stone); // broken on stone (90 %)
            Assert.Equal(3, Regex.Matches(stone, "made ClassFx_arrow_snap").Count); // each on the stone, none caught by a falling end
        }

        [Fact]
        public void ArrowsInACreatureAreCountedAsTheReturnTableSaysAndComeBackAtItsDeath()
        {
            Fresh(2600f);
            string spawned = _host.Do("equip Bow", "equip ArrowFire", "spawn Troll m31");
            // The seed is set after the spawn and before the shots, so the arrows' random
            // outcomes, and with them the counted return, repeat on every run.
            UnityEngine.Random.InitState(31);
            _host.Do("shoot m31", "shoot m31", "shoot m31", "shoot m31");
            // The number is read from the creature's return entry, where the fired ArrowFire is
            // counted as ArrowWood. Killing the creature and walking to it must then pick up that
            // same number.
            Match counted = Regex.Match(_host.Do("marks"), "creature m31 .* arrows \"ArrowWood:(\\d)\"");
            Assert.True(counted.Success);
            var (x, z) = HostFixture.At(spawned);
            Assert.Contains("picked up " + counted.Groups[1].Value + " ArrowWood", _host.Do("kill m31", Walk(x, z)));
        }

        [Fact]
        public void AtMostSixtyFiredArrowsStand()
        {
            Fresh(2800f);
            _host.Do("equip Bow", "equip ArrowFlint", "equip ArrowFlint", "equip ArrowFlint");
            // Each shot a little further round, so no arrow lands on the last one.
            for (int i = 0; i < 150 && !_host.Do("marks").Contains("fired arrows in the world: 60"); i++) _host.Do("turn 4", "shoot ground");
            // Two more shots after the count reaches 60 must still leave 60, so reaching the limit
            // does not let the count grow.
            Assert.Contains("fired arrows in the world: 60", _host.Do("turn 4", "shoot ground", "turn 4", "shoot ground", "marks"));
        }

        [Fact]
        public void BodiesAreKeptRestWakeWhenTouchedAndGoPastTheLimitOrLeftBehind()
        {
            Fresh(3000f);
            string spawned = _host.Do("spawn Deer m32a", "spawn Deer m32b");
            // The 200 ticks give both bodies time to come to rest before they are counted.
            _host.Do("equip SwordIron", "hit m32a", "hit m32b", "tick 200");
            Assert.Equal(2, Regex.Matches(MarksAt(3000f), "body Deer_ragdoll\\(Clone\\) of \\$enemy_deer .* resting True, drops 1").Count);
            _host.Do("walk Deer_ragdoll");
            Assert.Contains("resting False", MarksAt(3000f)); // woken by the touch
            try
            {
                // With the limit at 1, the two bodies are over it. The finally sets the limit back
                // to 20 for the rest of the run.
                _host.Do("config Bodies Kept 1", "tick 60");
                Assert.Single(MarksAt(3000f).Split('\n'));       // the older one went
                // Index 1 takes the second line of the spawn output as the point to walk from.
                var (x, z) = HostFixture.At(spawned.Split('\n')[1]);
                // Walking 55 m on both axes puts the player √(55² + 55²) ≈ 77.8 m away.
                _host.Do(Walk(x + 55f, z + 55f), "tick 60");            // 78 m off, the whole reach still loaded
                // An empty result means no body is left at z = 3004.
                Assert.Equal("", MarksAt(3000f));
            }
            finally { _host.Do("config Bodies Kept 20"); }
        }

        [Fact]
        public void HoldingUseOnABodyWithinReachHandsOverItsLoot()
        {
            Fresh(3200f);
            string spawned = _host.Do("spawn Deer m33");
            _host.Do("equip SwordIron", "hit m33", "tick 100");
            var (x, z) = HostFixture.At(spawned);
            _host.Do(Walk(x + 25f, z));
            Assert.Contains("got nothing", _host.Do("hold Deer_ragdoll 0.5"));      // 25 m off: beyond the 20 m reach
            Assert.Contains("drops 1", MarksAt(3200f));
            Assert.Contains("ClassFx_loot_sparkle @", _host.Do("scene ClassFx_loot_sparkle")); // still to be looted: it sparkles
            Assert.Contains("parts Transform,ParticleSystemRenderer,ParticleSystem", _host.Do("cmd marks MarksFx.DescribeSparkle"));
            // Standing 1.5 m short of the spawn point is within the 20 m reach, so the same hold
            // now hands over the loot.
            _host.Do(Walk(x - 1.5f, z));
            Assert.Contains("got 2 DeerHide", _host.Do("hold Deer_ragdoll 0.5"));
            Assert.Contains("drops 0", MarksAt(3200f));
        }

        [Fact]
        public void CreaturesWithoutARagdollLeaveALimpBodyPuddleOrMound()
        {
            Fresh(3400f);
            // Four creature kinds die together, and the five ticks let their bodies form before
            // the marks are read.
            _host.Do("spawn Skeleton m34a", "spawn Blob m34b", "spawn Ghost m34c", "spawn Greydwarf m34d", "kill m34a", "kill m34b", "kill m34c", "kill m34d", "tick 5");
            string bodies = MarksAt(3400f);
            // Jointed along the rig its avatar names, each limb fitted round its own skin (a 0.11 m thigh: r0.08).
            Assert.Matches("of \\$enemy_skeleton .* 11 parts, 10 joints \\(.*L_Thigh r0.08", bodies);
            Assert.Matches("of \\$enemy_blob .* a puddle", bodies);
            Assert.Matches("of \\$enemy_ghost .* a mound", bodies);
            Assert.Matches("of \\$enemy_greydwarf .* 10 parts, 9 joints", bodies); // no avatar: a hub, a part on each limb bone that leads on
        }

        [Theory]
        [InlineData("Soft", false, false, false, "Stands")]
        [InlineData("Soft", false, true, false, "StubInGround")]
        [InlineData("Hard", false, false, false, "Bounces")]
        [InlineData("Hard", false, true, false, "ShaftOnStone")]
        [InlineData("Soft", true, false, false, "InCreature")]
        [InlineData("Water", true, false, false, "Lost")]
        [InlineData("Soft", true, false, true, "InShield")]
        public void AnArrowsOutcomeFollowsItsSurface(string surface, bool intoBody, bool broken, bool blocked, string outcome)
        {
            Type rules = Plugin.GetType("ValheimClassObelisk.Marks.ArrowRules");
            object kind = Enum.Parse(Plugin.GetType("ValheimClassObelisk.Marks.SurfaceKind"), surface);
            // The fifth argument is false in every row, and the enum that Decide returns is
            // compared by its name.
            Assert.Equal(outcome, rules.GetMethod("Decide").Invoke(null, new[] { kind, intoBody, broken, blocked, false }).ToString());
        }

        [Fact]
        public void TheHardChanceAppliesOnlyOffHardSurfacesAndTheReturnTableConverts()
        {
            Type rules = Plugin.GetType("ValheimClassObelisk.Marks.ArrowRules");
            Type kinds = Plugin.GetType("ValheimClassObelisk.Marks.SurfaceKind");
            MethodInfo chance = rules.GetMethod("BreakChance");
            // With false, a Hard surface uses the hard chance of 0.9. With true, the base 0.3
            // applies even on Hard.
            Assert.Equal(0.9f, chance.Invoke(null, new[] { Enum.Parse(kinds, "Hard"), false, 0.3f, 0.9f }));
            Assert.Equal(0.3f, chance.Invoke(null, new[] { Enum.Parse(kinds, "Hard"), true, 0.3f, 0.9f }));
            object table = rules.GetMethod("ParseTable").Invoke(null, new object[] { "ArrowFire>ArrowWood; x=1>y" });
            // ReturnKind has more than one overload, so looking it up by name alone would be
            // ambiguous. The two-parameter overload takes a kind and a parsed table.
            MethodInfo back = rules.GetMethods().First(m => m.Name == "ReturnKind" && m.GetParameters().Length == 2);
            Assert.Equal("ArrowWood", back.Invoke(null, new[] { "ArrowFire", table }));
            // A kind that the table does not list comes back unchanged.
            Assert.Equal("ArrowFlint", back.Invoke(null, new[] { "ArrowFlint", table }));
        }
    }
}
