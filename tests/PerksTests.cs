/*
 * Plays five classes' perks through the host and checks the printed damage, speeds, stamina, draw
 * and reload times, and status effects. Each test sets its class up with _host.Level50 and a
 * weapon, spawns a named target, ticks, and attacks; Dealt, Seconds and Near turn the printed
 * lines into floats. Expected damage is written as the base hit times each perk's factor, so a
 * changed factor shows up as a wrong product.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ClassObeliskTests
{
    /// <summary>The Sword Master's, Archer's, Assassin's, Brawler's and Lancer's perks in play, from the host's verbs.</summary>
    [Collection("host")]
    public class PerksTests
    {
        private readonly HostFixture _host;
        public PerksTests(HostFixture host) { _host = host; }

        /// <summary>The damage each attack line dealt (health before minus after).</summary>
        private static float[] Dealt(string output) => Regex.Matches(output, @"health ([\d.]+) -> ([\d.]+)")
            .Select(m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) - float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)).ToArray();

        /// <summary>
        /// A margin of 0.05 either way absorbs the rounding of printed health; Dealt gives one
        /// value per health line in print order, so [0] is the first hit.
        /// </summary>
        private static void Near(float expected, float actual) => Assert.InRange(actual, expected - 0.05f, expected + 0.05f);

        /// <summary>The seconds an attack line gives after WHAT (e.g. "drew the bow"), in the first line that has it.</summary>
        private static float Seconds(string output, string what) =>
            float.Parse(Regex.Match(output, what + @" ([\d.]+) s").Groups[1].Value, CultureInfo.InvariantCulture);

        [Fact]
        public void SwordMasterParriesThenStrikesFasterWithFireAndCheaperSwings()
        {
            _host.Level50("Sword Master", "equip SwordIron");
            string swing = _host.Do("spawn Goblin smA", "tick 2", "attack smA");
            // 55 x 1.07 = 58.85, where 55 is the iron sword's classless hit in ProgressionTests.
            Near(55f * 1.07f, Dealt(swing)[0]);
            Assert.Matches("stamina cost 10.8, attack lasted 0.3[46] s at animation speed 1.15", swing);
            Assert.Contains("SE_RiposteReady \"Riposte Ready\"", _host.Do("block perfect smA", "hud"));
            string riposte = _host.Do("attack smA");
            Assert.Contains("Riposte! +30% damage", riposte);
            // 55 x 1.17 x 1.3 = 83.66 for the riposte.
            Near(55f * 1.17f * 1.3f, Dealt(riposte)[0]);
            Assert.Contains("Burning \"", _host.Do("hud smA"));
            Assert.Contains("(equipment 0)", _host.Do("equip THSwordKrom", "stats")); // Duelist's Balance: the greatsword's -5% is gone
        }

        [Fact]
        public void RiposteWaitsForItsWindowAndAPlainBlockGivesNone()
        {
            _host.Level50("Sword Master", "equip SwordIron");
            Assert.DoesNotContain("SE_RiposteReady", _host.Do("spawn Goblin smB", "tick 2", "block smB", "hud"));
            // 100 ticks after a perfect block the window has passed, and the next attack is plain.
            _host.Do("block perfect smB", "tick 100");
            Assert.DoesNotContain("Riposte!", _host.Do("attack smB"));
        }

        [Fact]
        public void ArcherShocksChargesAndSlingsFasterArrows()
        {
            _host.Level50("Archer", "equip Bow");
            string shot = _host.Do("equip ArrowWood", "spawn Fader arA", "tick 2", "attack arA from 10");
            // 44 x 1.22 x 1.12 = 60.12 for the first arrow.
            Near(44f * 1.22f * 1.12f, Dealt(shot)[0]); // the shock is on from the hit that brings it
            Assert.Contains("Arrow Slinger: 25% faster draw for 6s!", shot);
            // The draw buff announced on this shot shortens later draws, so this draw still takes
            // the full 1 s.
            Near(1f, Seconds(shot, "drew the bow"));
            Assert.Contains("SE_ArrowSlinger", _host.Do("hud"));
            // Nine more shots are hits 2 to 10, so more[7] is the 9th hit and more[8] the 10th.
            string next = _host.Do(Enumerable.Repeat("attack arA from 10", 9).ToArray());
            Near(0.75f, Seconds(next, "drew the bow")); // Arrow Slinger: the next draw is 25% shorter
            float[] more = Dealt(next);
            Near(3f * more[7], more[8]); // the 10th hit adds twice its damage as lightning
        }

        [Fact]
        public void QuickCrankShortensTheCrossbowsReloadOnlyForAnArcherWhoseBoltHit()
        {
            // Player 1001 is the host's character; with empty class data, the crossbow reloads in
            // the full 2 s.
            PlayerClassManager.SetPlayerDataDirectly(1001, new PlayerClassData());
            Near(2f, Seconds(_host.Do("equip CrossbowArbalest", "equip BoltBone", "spawn Troll arC", "tick 2", "attack arC from 10"), "reloaded in"));
            _host.Level50("Archer", "equip CrossbowArbalest", "equip BoltBone");
            Near(1.5f, Seconds(_host.Do("attack arC from 10"), "reloaded in"));
        }

        [Fact]
        public void DeadeyeAddsItsBonusOnlyPastItsRange()
        {
            _host.Level50("Archer", "equip Bow");
            _host.Do("equip ArrowWood", "spawn Troll arB", "tick 2");
            // 20 units is inside Deadeye's range and 30 is past it: 60.12 against 60.12 x 1.1 =
            // 66.13.
            float near = Dealt(_host.Do("attack arB from 20"))[0], far = Dealt(_host.Do("attack arB from 30"))[0];
            Near(44f * 1.22f * 1.12f, near);
            Near(44f * 1.22f * 1.12f * 1.1f, far);
        }

        [Fact]
        public void AssassinStrikesUnawareTargetsPoisonsAndTwistsTheKnife()
        {
            _host.Level50("Assassin", "equip KnifeFlint");
            // Unlike the other targets in these tests, the boar gets no tick before the strike
            // that kills it.
            string stealth = _host.Do("spawn Boar asA", "attack asA");
            Assert.Contains("(dead)", stealth);
            Assert.Contains("SE_AssassinationSpeed", _host.Do("hud"));
            // The assassination speed buff makes this attack play at 1.2, and the hit lays the
            // first Venom stack.
            Assert.Contains("animation speed 1.2", _host.Do("spawn Troll asB", "tick 2", "attack asB"));
            Assert.Contains("Venom (1 stacks)", _host.Do("hud asB"));
            // 20 x 1.07 x 1.15 = 24.61 on the poisoned troll.
            Near(20f * 1.07f * 1.15f, Dealt(_host.Do("attack asB"))[0]);
            // This grants one star cycle and rank 2 of Assassin|40, lands a third hit, then waits
            // 300 ticks; the expected health counts every poison tick.
            _host.Do("cmd stars DebugGrantCycles Assassin 1", "cmd stars DebugSetRank Assassin Assassin|40 2", "attack asB", "tick 300");
            // Venom Coating: each hit poisons for its own damage times its stacks (1, 1, then 2).
            float hit = 20f * 1.07f, twist = hit * 1.15f;
            // Hits of 21.4, 24.61 and 24.61 deal 70.62; the poison adds 21.4 + 24.61 + 49.22 =
            // 95.23, so health is 600 - 165.85 = 434.15.
            Near(600f - (hit + 2f * twist) - (hit + twist + 2f * twist), float.Parse(Regex.Match(_host.Do("stats asB"), @"health ([\d.]+)/").Groups[1].Value, CultureInfo.InvariantCulture));
            Assert.Contains("crouch speed 2.6", _host.Do("crouch on", "crouch off"));
            Assert.Contains("stamina 100 -> 91.5", _host.Do("tick 200", "sneak 2")); // Silent Hands: 2 s of sneaking at 5 x 0.85 a second
        }

        [Fact]
        public void BrawlerCombosSpiritFistsAndRage()
        {
            _host.Level50("Brawler", "equip PlayerUnarmed");
            float[] hits = Dealt(_host.Do("spawn Troll brA", "tick 2", "attack brA", "attack brA", "attack brA"));
            // 6 x 1.08 = 6.48; the third combo hit takes x1.5, for 9.72.
            Near(6f * 1.08f, hits[0]);
            Near(6f * 1.08f * 1.5f, hits[2]);
            Assert.Contains("Spirit \"", _host.Do("hud brA"));
            Assert.Contains("stamina 100 -> 91", _host.Do("tick 200", "jump"));
        }

        [Fact]
        public void ComboCountsToThreeAndResetsAfterItsWindow()
        {
            _host.Level50("Brawler", "equip PlayerUnarmed");
            // Two hits leave the combo at 2, shown by its level-2 icon; the Russian name check
            // restores English in finally.
            Assert.Contains("\"One-Two Combo\" icon perk_one_two_combo_2_128", _host.Do("spawn Troll brB", "tick 2", "attack brB", "attack brB", "hud"));
            try { Assert.Contains("\"Двоечка\"", _host.Do("lang Russian", "hud")); }
            finally { _host.Do("lang English"); }
            // After 250 ticks the combo has reset, and the hit is the plain 6.48.
            float[] hits = Dealt(_host.Do("tick 250", "attack brB"));
            Near(6f * 1.08f, hits[0]);
        }

        [Fact]
        public void RageChargesForTenHitsThenCoolsDown()
        {
            _host.Level50("Brawler", "equip PlayerUnarmed");
            // Ten hits fill the charge into Rage, and the attack after that runs at speed 1.2.
            string hits = _host.Do(new[] { "spawn Troll brC", "tick 2" }.Concat(Enumerable.Repeat("attack brC", 10)).Concat(new[] { "hud" }).ToArray());
            Assert.Contains("SE_Rage \"Rage\"", hits);
            Assert.Contains("animation speed 1.2", _host.Do("attack brC"));
            Assert.DoesNotContain("SE_RageCharge", _host.Do("tick 600", "attack brC", "hud"));
        }

        [Fact]
        public void LancerStacksSpearStormShocksAndImpalesLongThrows()
        {
            _host.Level50("Lancer", "equip SpearFlint");
            string first = _host.Do("spawn Goblin laA", "tick 2", "attack laA");
            // 20 x 1.23 x 1.12 = 27.55; each hit adds 3% attack speed, giving 1.03 then 1.06.
            Near(20f * 1.23f * 1.12f, Dealt(first)[0]);
            Assert.Contains("animation speed 1.03", first);
            Assert.Contains("animation speed 1.06", _host.Do("attack laA"));
            string thrown = _host.Do("attack laA secondary from 20");
            // The secondary throw from 20 units adds x1.1, for 30.31.
            Near(20f * 1.23f * 1.12f * 1.1f, Dealt(thrown)[0]);
            Assert.Contains("(equipment 0)", _host.Do("equip AtgeirBronze", "stats")); // Balanced Grip: the atgeir's -5% is gone
        }

        [Fact]
        public void AnAttackLeansTheUpperBodyToTheLookPitchAndBack()
        {
            // With no class, looking 60 degrees down, the upper-body aim peaks near -34 or -35
            // degrees and returns to 0.
            Assert.Matches(@"vwc_aim peaked at -3[45][.\d]* degrees, now -?0\b", _host.Do("equip SwordIron", "look -60", "attack"));
        }

        [Fact]
        public void SpearStormStopsAtFiveStacksAndRunsOut()
        {
            _host.Level50("Lancer", "equip SpearFlint");
            string hits = _host.Do(new[] { "spawn Goblin laB", "tick 2" }.Concat(Enumerable.Repeat("attack laB", 7)).ToArray());
            // After seven hits the speed stops at 1.15, which is five stacks of 3%.
            Assert.EndsWith("animation speed 1.15", hits.Trim());
            // After 300 ticks the stacks are gone, and a hit is back at one stack.
            Assert.Contains("animation speed 1.03", _host.Do("tick 300", "attack laB"));
        }
    }
}
