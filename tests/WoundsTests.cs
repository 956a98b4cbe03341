/*
 * Exercises the plugin's wound and blood-stain marks in two ways. Scene tests send text commands
 * through the shared host fixture and match its text dumps with regular expressions. Rule tests
 * call StainRules and HitMarks by reflection on the plugin assembly and read out-parameters back
 * from the argument array. The tests share one host, so creatures, rain, player health and damage
 * modifiers carry over between them unless a finally block puts them back.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace ClassObeliskTests
{
    /// <summary>
    /// xUnit gives every test in this collection the same HostFixture and does not run them in
    /// parallel with each other.
    /// </summary>
    [Collection("host")]
    public class WoundsTests
    {
        private readonly HostFixture _host;
        public WoundsTests(HostFixture host) { _host = host; }

        /// <summary>
        /// The plugin's types are reached by name through this assembly, so internal and private
        /// members can be called.
        /// </summary>
        private static readonly Assembly Plugin = typeof(ClassObeliskMod).Assembly;

        /// <summary>
        /// Coordinates go into command text with at most two decimals and a '.' separator on any
        /// locale, e.g. 3.5f gives "3.5" and 2f gives "2".
        /// </summary>
        private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        [Fact]
        public void ASlashLeavesACutAndAnArrowAHoleWhereTheyLand()
        {
            // Player 1001 starts the hits with a fresh PlayerClassData set directly.
            PlayerClassManager.SetPlayerDataDirectly(1001, new PlayerClassData());
            (float x, _) = HostFixture.At(_host.Do("spawn Bear w37"));
            _host.Do("equip SwordIron", "hit w37", "equip Bow", "equip ArrowWood", "shoot w37");
            string[] scene = _host.Do("scene ClassFx_wound").Split('\n');
            // Matching the prefix on the bear's x at two decimals picks this bear's wounds line
            // out of every ClassFx_wound object in the scene.
            int at = Array.FindIndex(scene, l => l.StartsWith("ClassFx_wounds @(" + x.ToString("0.00", CultureInfo.InvariantCulture)));
            // The sword's cut lies 0.18 m before the struck point, toward the swordsman; the arrow's hole where it went in.
            Assert.Matches(@"2 wound\(s\): cut on \w+ at .* length [\d.]+; hole on \w+ at .* length [\d.]+", scene[at]);
            // The cut is drawn on the body's skin from the wound sheet.
            Assert.StartsWith("  ClassFx_wound_skin", scene[at + 1]);
        }

        [Fact]
        public void ABlowOnAKeptBodyWoundsAndKnocksItAndWalkingIntoItPushesItAndStepsOntoIt()
        {
            (float x, float z) = HostFixture.At(_host.Do("spawn Bear b37"));
            // The player stands 2 m on the -x side of the spawn point, so the swing reaches the
            // kept body.
            _host.Do("kill b37", "tick 200", "walk " + F(x - 2f) + " " + F(z), "equip SwordIron");
            string blow = _host.Do("swing Bear_ragdoll");
            // Force 30 × 0.25 × the share 0.88 of a 989 kg body: the struck part moves off at 6.6 m/s, the other at 0.7 of that.
            Match speeds = Regex.Match(blow, @"resting False, parts moving at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\) \(([-\d.]+), [-\d.]+, ([-\d.]+)\)");
            Assert.True(speeds.Success, blow);
            // Group 0 is the whole match, so it is skipped: v[0..2] holds the struck part's x, y,
            // z and v[3], v[4] hold the other part's x and z.
            float[] v = speeds.Groups.Cast<Group>().Skip(1).Select(g => float.Parse(g.Value, CultureInfo.InvariantCulture)).ToArray();
            // Only the horizontal speed is checked, to one decimal place.
            Assert.Equal(6.6f, (float)Math.Sqrt(v[0] * v[0] + v[2] * v[2]), 1);
            // The check allows 0.69 to 0.71 for the other part's horizontal speed divided by the
            // struck part's.
            Assert.InRange(Math.Sqrt(v[3] * v[3] + v[4] * v[4]) / Math.Sqrt(v[0] * v[0] + v[2] * v[2]), 0.69, 0.71);
            Assert.Contains("made vfx_bear_hit", blow);
            Assert.Matches(@"ClassFx_wounds @.* \[BodyWounds 1 wound\(s\): cut on (trunk|head)", _host.Do("scene Bear_ragdoll(Clone)"));

            // The walk ends 3 m along +z from the spawn point and crosses where the body lies.
            string walked = _host.Do("tick 300", "walk " + F(x) + " " + F(z + 3f));
            Assert.True(float.Parse(Regex.Match(walked, @"highest ([\d.]+) m").Groups[1].Value, CultureInfo.InvariantCulture) > 0.5f, walked); // on top of the 0.6 m trunk
            Assert.Contains("BodyPush weight 989 kg, share 0.88, pushed at 2 m/s", _host.Do("scene Bear_ragdoll(Clone)"));
        }

        [Fact]
        public void BloodStaysOnTheGroundUnderARoofIsWashedByRainElseAndIsKeptForPlayersAndCreatures()
        {
            // Rain and the player's health are put back in finally even if an assertion fails,
            // because later tests use the same host.
            try
            {
                (float x, float z) = HostFixture.At(_host.Do("spawn Bear s38"));
                (float tx, float tz) = HostFixture.At(_host.Do("spawn Bear t38"));
                // s38 is hit with a roof placed 1 m to one side of it and t38 is hit with a rock
                // placed on its spot, so one stain counts as roofed and the other lies draped on
                // the rock.
                _host.Do("put wood_roof " + F(x - 1f) + " " + F(z), "put Rock_stone " + F(tx) + " " + F(tz), "equip SwordIron", "hit s38", "hit t38", "tick 150");
                string stains = _host.Do("scene vwc_blood");
                // Draped on the ground 0.04 m up, 8 spots on the 0.5 m lattice, faded in.
                Assert.Matches(@"vwc_blood @\([\d.]+, 0\.04, [\d.]+\) \[KeptStain spots 8 roof True weather 0 age [\d.]+ in .*grid \d+x\d+.* shown 1", stains);
                Assert.Matches(@"KeptStain spots 8 roof False .* \[\([\d.]+, 0\.6, [\d.]+\) across", stains); // draped on the rock
                Assert.Matches(@"creature Bear\(Clone\): 1 stain\(s\)", _host.Do("stains"));

                _host.Do("rain on", "tick 6050");
                string after = _host.Do("scene vwc_blood");
                Assert.Matches(@"KeptStain spots 8 roof True weather 0 ", after);
                Assert.DoesNotContain("roof False", after); // the open one washed away after 120 s of rain

                // The strike makes s38 hit the host player, so the player gets stains to keep.
                _host.Do("rain off", "strike s38 Host", "tick 150");
                Assert.Matches(@"player 1001: [1-9]\d* stain\(s\)", _host.Do("stains"));
                _host.Do("kill s38", "tick 100");
                Assert.Matches(@"body Bear_ragdoll\(Clone\): [1-9]\d* stain\(s\)", _host.Do("stains")); // the bear's blood goes to its body
            }
            finally
            {
                _host.Do("rain off");
                // The health lost to the strike is restored.
                Player.m_localPlayer.SetHealth(Player.m_localPlayer.GetMaxHealth());
            }
        }

        [Theory]
        [InlineData(1.2f, 0.3f, 0.5f, 0f, 4)]
        [InlineData(-0.7f, -0.6f, 0.5f, -1f, 2)]
        [InlineData(0.5f, 0.5f, 1f, 0f, 2)]
        public void AStainsLatticeLiesOnTheWorldGrid(float min, float max, float cell, float start, int count)
        {
            // Index 3 and index 4 are out-parameters that Invoke writes back into this array. In
            // the second row, -0.7 to -0.6 with cell 0.5 is expected to start at -1 with 2 points.
            object[] args = { min, max, cell, 0f, 0 };
            Plugin.GetType("ValheimClassObelisk.Marks.StainRules").GetMethod("LatticeSpan").Invoke(null, args);
            Assert.Equal(start, (float)args[3], 4);
            Assert.Equal(count, (int)args[4]);
        }

        [Theory]
        [InlineData(30f, 120f, false, 0.75f)]
        [InlineData(120f, 120f, true, 0f)]
        [InlineData(500f, 0f, false, 1f)]
        public void RainWearsAStainDownAndWashesItAtTheLimit(float wet, float limit, bool washed, float alpha)
        {
            Type rules = Plugin.GetType("ValheimClassObelisk.Marks.StainRules");
            // Invoke returns a boxed bool, which is compared with washed. In the first row, 30 of
            // 120 is not washed and has alpha 0.75. A zero limit is expected to leave the stain
            // unwashed at alpha 1.
            Assert.Equal(washed, rules.GetMethod("Washed").Invoke(null, new object[] { wet, limit }));
            Assert.Equal(alpha, (float)rules.GetMethod("Alpha").Invoke(null, new object[] { wet, limit }), 4);
        }

        [Theory]
        [InlineData(0.5f, 1f, 0.5f)]
        [InlineData(3f, 1f, 1f)]
        [InlineData(0f, 0f, 1f)]
        public void ASpotFadesInOverItsTime(float age, float fade, float shown)
        {
            Type rules = Plugin.GetType("ValheimClassObelisk.Marks.StainRules");
            // In the rows, age 0.5 over 1 shows 0.5, the value caps at 1, and a zero fade time
            // shows the spot fully.
            Assert.Equal(shown, (float)rules.GetMethod("Appear").Invoke(null, new object[] { age, fade }), 4);
        }

        [Theory]
        [InlineData(10f, 0f, 0f, Skills.SkillType.Swords, false, false, "cut")]
        [InlineData(10f, 10f, 0f, Skills.SkillType.Swords, false, true, "none")]
        [InlineData(0f, 10f, 0f, Skills.SkillType.Bows, true, false, "BleedHoleArrow")]
        [InlineData(10f, 0f, 0f, Skills.SkillType.Knives, true, false, "BleedHoleKnife")]
        [InlineData(0f, 10f, 0f, Skills.SkillType.Spears, false, false, "BleedHoleSpear")]
        [InlineData(0f, 0f, 10f, Skills.SkillType.Clubs, false, false, "none")]
        public void AHitsWoundFollowsItsDamage(float slash, float pierce, float blunt, Skills.SkillType skill, bool ranged, bool slashImmune, string wound)
        {
            Player target = Player.m_localPlayer;
            // The modifiers are saved before the slash-immune row changes them and restored in
            // finally, so other tests do not inherit the immunity.
            HitData.DamageModifiers before = target.m_damageModifiers;
            try
            {
                if (slashImmune) target.m_damageModifiers.m_slash = HitData.DamageModifier.Immune;
                var hit = new HitData { m_point = new UnityEngine.Vector3(0f, 1f, 0f), m_dir = UnityEngine.Vector3.right, m_skill = skill, m_ranged = ranged };
                hit.m_damage.m_slash = slash;
                hit.m_damage.m_pierce = pierce;
                hit.m_damage.m_blunt = blunt;
                // Kind writes a float into args[2] and a vector into args[3].
                object[] args = { target, hit, 0f, UnityEngine.Vector3.zero };
                // Kind is private and static, so it is found with NonPublic | Static.
                bool made = (bool)Plugin.GetType("ValheimClassObelisk.Marks.HitMarks").GetMethod("Kind", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
                Assert.Equal(wound != "none", made);
                if (wound == "cut")
                {
                    Assert.Equal(0f, (float)args[2]);
                    Assert.Equal(-0.18f, ((UnityEngine.Vector3)args[3]).x, 4); // a cut lies in front of the struck point
                }
                else if (made)
                    Assert.Equal((float)Plugin.GetType("ValheimClassObelisk.Fx.BodyFxTune").GetField(wound).GetValue(null), (float)args[2]);
            }
            finally { target.m_damageModifiers = before; }
        }
    }
}
