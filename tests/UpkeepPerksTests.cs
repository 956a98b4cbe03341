/*
 * Plays five classes' perks through the host and checks the exact figures printed for stamina,
 * health, carried weight, eitr and status effects. Each test sets up its class with _host.Level50
 * and extra verbs, then reads numbers back with Num and StaminaChange. Every expectation is
 * written as base values times perk factors, with the products worked out beside it. Some tests
 * turn on debug output with cmd verbs to read perk state that the stats output does not show, such
 * as Cold Steel stacks or a blade's edge effect.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ClassObeliskTests
{
    /// <summary>The perks of the Bulwark, Crusher, Executioner, Warlock and Wizard, played through the host.</summary>
    [Collection("host")]
    public class UpkeepPerksTests
    {
        private readonly HostFixture _host;
        public UpkeepPerksTests(HostFixture host) { _host = host; }

        /// <summary>
        /// Parses the first capture group of the first match with the invariant culture, so the
        /// decimal point reads the same on any system.
        /// </summary>
        private static float Num(string text, string pattern) => float.Parse(Regex.Match(text, pattern).Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Takes after minus before on the first stamina line, so a drain is negative and a refund
        /// larger than the drain is positive.
        /// </summary>
        private static float StaminaChange(string block)
        {
            Match m = Regex.Match(block, @"stamina ([\d.]+) -> ([\d.]+)");
            return float.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) - float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        [Fact]
        public void BulwarkBlocksHarderForLessStaminaParriesEmpowerAndThornsHurt()
        {
            _host.Level50("Bulwark", "equip ShieldBanded", "spawn GoblinBrute bw1");
            Assert.Contains("(equipment 0)", _host.Do("stats"));                    // Shield Bearer: no shield penalty
            string block = _host.Do("block bw1");
            // Shield Wall: power 60 x 1.08 holds the 60 blunt; drain 10 x 60/64.8 x 0.92.
            Assert.Equal(-8.52f, StaminaChange(block), 2);
            Assert.Contains("health 788/800", _host.Do("stats bw1"));              // Thorns: 20% of 60 as pierce
            Assert.Contains("spikes on shield ShieldBanded", _host.Do("cmd classfx ClassFxDebug.Play spikes"));
            string parry = _host.Do("block perfect bw1");
            Assert.Contains("SE_PerfectGuard", _host.Do("stats"));
            // 5.68 drained against 8 refunded nets +2.32.
            Assert.Equal(8f - 5.68f, StaminaChange(parry), 2);                 // refund 8, drain 60/97.2 x 9.2
        }

        [Fact]
        public void ReverbChargesAtItsThresholdReleasesOnTheNextBlockThenCoolsDown()
        {
            _host.Level50("Bulwark", "equip ShieldBanded", "spawn GoblinBrute bw2");
            _host.Do("block bw2", "block bw2", "block bw2");
            // Three blocks of 60 make 180 toward the 200 threshold.
            Assert.Contains("180 / 200 blocked damage", _host.Do("stats"));
            // The fourth block takes the tally to 240, past 200, and charges Reverb.
            _host.Do("block bw2");
            Assert.Contains("SE_ReverbCharged", _host.Do("stats"));
            // The charged outline: a copy of the held shield's renderer, under it.
            Assert.Matches(@"ShieldBanded\(Clone\) @.*\n +ClassFx_outline_piece @.*\[MeshFilter, MeshRenderer\]", _host.Do("scene ShieldBanded"));
            float before = Num(_host.Do("stats bw2"), @"health ([\d.]+)/");
            _host.Do("block bw2");                                                    // the shockwave: 200 blunt (and Thorns 12)
            Assert.Equal(212f, before - Num(_host.Do("stats bw2"), @"health ([\d.]+)/"), 1);
            // The block after the release starts the cooldown and clears the buildup.
            _host.Do("block bw2");
            string cooling = _host.Do("stats");
            Assert.Contains("SE_ReverbCooldown", cooling);
            Assert.DoesNotContain("SE_ReverbBuildup", cooling);
        }

        [Fact]
        public void CrusherCarriesLightHitsSendTheColdWaveStackFrostAndStagger()
        {
            _host.Level50("Crusher", "tick 300", "equip SledgeIron");
            Assert.Contains("SledgeIron 10", _host.Do("weight"));                  // Colossus: 20 -> 10
            Assert.Contains("(equipment 0)", _host.Do("stats"));
            // cr2 stands behind cr1 to take the splash, and Cold Snap's debug logging prints it.
            _host.Do("equip Club", "spawn Troll cr1", "behind cr1 Troll cr2", "cmd perkfx ColdSnapPerk.DebugLogging true");
            string hit = _host.Do("hit cr1");
            Assert.Contains("[ColdSnap] light splash 10% = 5.9 to 1 target(s)", hit);
            Assert.Contains("health 594.1/600", _host.Do("stats cr2"));               // the plain share, as frost that costs health
            Assert.Contains("stacks=1", _host.Do("cmd perkfx ColdSteelFreeze.DebugState"));
            _host.Do("cmd perkfx ColdSnapPerk.DebugLogging false", "spawn Boar cr3", "hit cr3");
            Assert.Contains("SE_Earthshaker", _host.Do("stats"));                  // the boar staggered under the blow
        }

        [Fact]
        public void ColdSteelFreezesAtFiveStacksAndTheNextBluntHitShatters()
        {
            _host.Level50("Crusher", "tick 300", "equip Club", "spawn Troll cs1", "hit cs1", "hit cs1", "hit cs1", "hit cs1");
            // Four hits give four stacks at 4% slow each, 16% in all.
            Assert.Contains("$enemy_troll stacks=4 slow=16%", _host.Do("cmd perkfx ColdSteelFreeze.DebugState"));
            // The fifth hit does 14.76 and freezes the troll.
            Assert.Contains("health 496.68 -> 481.92", _host.Do("hit cs1"));
            Assert.Contains("stacks=5 FROZEN", _host.Do("cmd perkfx ColdSteelFreeze.DebugState"));
            Assert.Contains("health 481.92 -> 452.4", _host.Do("hit cs1"));            // shattered: 14.76 x 2
        }

        [Fact]
        public void ExecutionerCarriesLightChopsHarderRendsBleedsAndExecutes()
        {
            // Ten wood are given so the weight listing has a stack to show.
            _host.Level50("Executioner", "equip Battleaxe", "give Wood 10");
            string weight = _host.Do("weight");
            Assert.Contains("Battleaxe 12", weight);                         // Woodsman's Carry: axe -20%
            Assert.Matches(@"Wood x\d+ [\d.]+", weight);
            Assert.Contains("(equipment 0)", _host.Do("stats"));
            Assert.Contains("health 200 -> 154", _host.Do("chop Beech1"));         // Chopper's Training: 40 chop +15%
            Assert.Contains("health 300 -> 254", _host.Do("chop BeechLog"));       // and on a log
            _host.Do("spawn GoblinBrute ex1");
            // 100 x 1.23 = 123, times 4 for the backstab gives 492, so health goes 800 -> 308.
            Assert.Contains("health 800 -> 308", _host.Do("hit ex1"));               // 100 x 1.23, backstab x4
            Assert.Contains("Rending Rhythm 1/15", _host.Do("stats"));
            // Execute below 40%: 100 x (1.23 + 1 stack x 0.015) x 1.1.
            Assert.Contains("class bonus x1.245): health 308 -> 171.05", _host.Do("hit ex1"));
            _host.Do("spawn Lox ex2", "hit ex2");
            // Unlike the troll in the bleed test, the Lox takes the bleed.
            Assert.Contains("SE_Hemorrhage", _host.Do("stats ex2"));
        }

        [Fact]
        public void RendingRhythmAddsOneForALightTwoForASecondaryHitUpToFifteen()
        {
            // A light hit adds 1 and a heavy one adds 2, for 3.
            _host.Level50("Executioner", "equip Battleaxe", "spawn Fader rr1", "hit rr1", "hit rr1 heavy");
            Assert.Contains("Rending Rhythm 3/15", _host.Do("stats"));
            // Seven more heavy hits would make 17, but the count stops at 15.
            for (int i = 0; i < 7; i++) _host.Do("hit rr1 heavy");
            Assert.Contains("Rending Rhythm 15/15", _host.Do("stats"));
            Assert.Matches(@"Battleaxe\(Clone\)\+: bit \d+ pts", _host.Do("cmd classfx ExecutionerFx.DebugEdge")); // along the blade's edge
            // Fifty ticks later, the drip probe must report particles emitted.
            Assert.Matches(@"bits=1 system=True .* emitted=[1-9]", _host.Do("tick 50", "cmd probe DripDebug"));
        }

        [Fact]
        public void HemorrhageBleedsItsStacksShareOfTheHitEachSecondForFiveSeconds()
        {
            _host.Level50("Executioner");
            // The first hit's drop from 1000 is the base that the bleed takes its share of.
            float start = Num(_host.Do("equip Battleaxe", "spawn Lox hm1", "hit hm1"), @"health 1000 -> ([\d.]+)");
            float later = Num(_host.Do("tick 300", "stats hm1"), @"health ([\d.]+)/");
            float bled = (1000f - start) * 3 * 0.01f * 5;                   // 3 stacks x 1% of the hit, 5 ticks
            Assert.InRange(start - later, bled - 0.05f, bled + 0.05f);
            _host.Do("spawn Troll hm2", "hit hm2");
            Assert.DoesNotContain("SE_Hemorrhage", _host.Do("stats hm2"));         // bloodless foes do not bleed
            // A bolt lays one stack against the axe hit's three, and its 4.6 in all prints as 5.
            _host.Do("equip CrossbowArbalest", "equip BoltBone", "spawn Lox hm3", "attack hm3 from 10");
            Assert.Contains("Bleeding: 5 slash damage over 5s", _host.Do("stats hm3")); // a bolt adds 1 stack: 1% of 92 for 5 s
        }

        [Fact]
        public void WarlockFeastsSacrificesHealthForThePactAndSummonsHitHarder()
        {
            _host.Level50("Warlock");
            string ate = _host.Do("eat CookedMeat");
            Player player = Player.m_localPlayer;
            // The expected max health follows whatever the meal gave, read from the player's
            // current foods.
            float food = player.GetFoods().Sum(f => f.m_health);
            Assert.Equal(10f + food * 1.15f, Num(ate, @"max health ([\d.]+)"), 2); // Blood Feast
            Assert.Contains("+15% health regeneration", _host.Do("stats"));
            _host.Do("equip StaffSkeleton", "spawn Troll wl1", "tick 500");
            // Paying 1 health for the cast starts Blood Pact and fills one Bloodwell charge.
            string cast = _host.Do("cast wl1 health 1");
            Assert.Contains("the cast cost 1 health", cast);
            string stats = _host.Do("stats");
            Assert.Contains("SE_BloodPact", stats);
            Assert.Contains("1 / 4 Bloodwell charges", stats);
            Assert.Matches(@"eitr [\d.]+/", stats);
            // 25 x 1.27 = 31.75 off 600.
            Assert.Contains("health 600 -> 568.25", _host.Do("order Skeleton_Friendly wl1")); // the summon's 25: x(1 + 0.07 + 0.2 pact)
            Assert.Contains("eitr cost 36", _host.Do("attack wl1 from 10"));                    // Dark Efficiency: 40 x 0.9
            // 25 x 1.07 = 26.75, so health goes 568.25 -> 541.5.
            Assert.Contains("health 568.25 -> 541.5", _host.Do("tick 400", "order Skeleton_Friendly wl1")); // the pact ran out: x1.07
            Assert.Contains("wl1 is dead", _host.Do("kill wl1 Skeleton_Friendly"));
        }

        [Fact]
        public void BloodwellCountsAHighSacrificeTwiceAndAtFourSanguineReclamationHealsFromSummonHits()
        {
            _host.Level50("Warlock", "equip StaffSkeleton", "spawn Troll sr1", "tick 500");
            Assert.Contains("2 / 4 Bloodwell charges", _host.Do("cast sr1 health 5", "stats")); // half of the 10 health: high
            Assert.Contains("3 / 4 Bloodwell charges", _host.Do("cast sr1 health 1", "stats"));
            // The fourth charge grants Sanguine Reclamation.
            Assert.Contains("SE_SanguineReclamation", _host.Do("cast sr1 health 1", "stats"));
            // 5% of 31.75 = 1.59 healed, so health goes 3 -> 4.59.
            Assert.Contains("Host health 3 -> 4.59", _host.Do("order Skeleton_Friendly sr1")); // 5% of 25 x (1 + 0.07 + 0.2 pact)
        }

        [Fact]
        public void WizardCastsCheaperSurgesEatsForMoreEitrAndWearsFrostArmor()
        {
            _host.Level50("Wizard", "equip ArmorBronzeChest");
            Assert.Contains("max eitr 143.75", _host.Do("eat MushroomMagecap"));  // Arcane Nourishment: (100 + 25) x 1.15
            _host.Do("equip StaffFireball", "spawn Troll wz1", "tick 500");
            string cast = _host.Do("cast wz1");
            // Only that the fireball reached the troll is checked here.
            Assert.Contains("Troll(Clone) health 600 -> ", cast);
            string stats = _host.Do("stats");
            Assert.Contains("SE_ArcaneSurge", stats);
            Assert.Contains("Fire Affinity", stats);
            stats = _host.Do("equip StaffIceShards", "cast wz1", "cast wz1", "stats");
            // Two ice casts of 40 x 1.07 = 42.8 make 85.6, printed as 86, which is still under the
            // 100 that Frost Armor needs.
            Assert.Contains("Frost Affinity\": 86 / 100 frost damage dealt", stats);  // Archmage: 40 frost x 1.07 a cast
            Assert.DoesNotContain("SE_FrostArmor", stats);
            // The third cast lifts the frost tally to 128.4.
            stats = _host.Do("cast wz1", "stats");
            Assert.Contains("SE_FrostArmor", stats);                              // the frost tally reached 100
            Assert.Contains("armor 10", stats);                                   // Frost Armor: 8 x 1.25
            // wz3 stands behind wz2 while the player walks to wz2, with the real immolation aura
            // running for 1100 ticks.
            _host.Do("spawn Troll wz2", "behind wz2 Troll wz3", "walk wz2", "cmd classfx ClassFxDebug.RealAura immolation", "tick 1100");
            // 20 x 15 x 1.07 = 321, so 600 - 321 = 279.
            Assert.Contains("health 279/600", _host.Do("stats wz3"));              // Immolation: 20 pulses of 15 x 1.07, then it ends
            // Once the pulses end, the aura status is gone from the player.
            Assert.DoesNotContain("SE_ImmolationAura", _host.Do("stats"));
        }

    }
}
