/*
 * Follows class progression from XP through saved data to network sync: kill credit for the host,
 * a joined peer, a dead player and a summon; reloading across separate game processes; roster and
 * perk settings between host, peers and a server; star cycles, ranks and resets; and the XP curve,
 * load-source choice and star scaling called directly. Most tests drive the shared host with
 * _host.Do, while the save and client tests start new processes through HostFixture.RunProcess in
 * their own folders. Non-public rules are reached by reflection on the plug-in assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using ClassObeliskHost;
using Xunit;

namespace ClassObeliskTests
{
    [Collection("host")]
    public class ProgressionTests
    {
        private readonly HostFixture _host;
        public ProgressionTests(HostFixture host) { _host = host; }

        [Fact]
        public void ClassXpCreditsHitsPaysKillsHoldsXpForTheDeadAndCreditsSummons()
        {
            PlayerClassManager.SetPlayerDataDirectly(1001, new PlayerClassData()); // a fresh character
            // The 1 after x5 doubles the troll's pay: 1200 here against a plain troll's 600 below.
            string peer = _host.Do("class Crusher", "equip Club", "spawn Troll x5 1", "hit x5", "peer join Bo5");
            string id = Regex.Match(peer, @"player id (\d+)").Groups[1].Value;
            string kill = _host.Do("peer rpc Bo5 CO_SetActiveClasses " + id + " Brawler", "peer hit Bo5 x5", "kill x5");
            // Host and peer both hit the troll, so each gets 1200: the host as a message, the peer
            // by CO_AwardClassXP.
            Assert.Contains("[message] Crusher: +1200 XP", kill);
            Assert.Contains("CO_AwardClassXP(" + id + ", Brawler, 1200)", kill);
            string levels = _host.Do("spawn Fader x5f", "hit x5f", "kill x5f");
            Assert.Contains("Crusher Level Up! Level 21", levels);
            Assert.Contains("New Crusher Perk Unlocked! (Level 10)", levels);

            // XP from a kill made while the host is dead is held back and paid on respawn.
            _host.Do("spawn Troll x5d", "hit x5d", "kill Host");
            Assert.DoesNotContain("Crusher: +", _host.Do("kill x5d"));
            Assert.Contains("Crusher: +600 XP", _host.Do("respawn"));

            // A creature in the XP table pays its listed XP times the star multiplier, with no warning.
            _host.Do("class none", "class Warlock", "equip StaffSkeleton", "config Creature XP Table Boar:7", "spawn Boar x5b 2", "hit x5b");
            // The table lists Boar at 7, and the spawn's 2 triples it to 21, which is credited to
            // the Warlock though the summon makes the kill.
            string listed = _host.Do("kill x5b Skeleton_Friendly");
            // The table is cleared before asserting, so a failure does not leave the Boar entry in
            // place for later tests.
            ClassObeliskMod.CreatureXPTable.Value = "";
            Assert.Contains("Warlock: +21 XP", listed);
            Assert.DoesNotContain("creature XP table", listed);
            _host.Do("class none", "class Lancer", "equip SpearBronze", "spawn Troll x5s", "hit x5s");
            Assert.Contains("Lancer: +600 XP", _host.Do("kill x5s")); // a spear's thrust reaches
        }

        [Fact]
        public void SavedClassDataComesBackInANewSessionAndTheBackupWinsOverEmptyData()
        {
            string root = Path.Combine(_host.Root, "j6");
            // The early save has no class; the final one holds Archer with a troll's 600 XP, at
            // level 4.
            string first = HostFixture.RunProcess(root, "", "save early", "class Archer", "equip Bow", "equip ArrowWood", "spawn Troll t", "hit t", "kill t", "save");
            Assert.Contains("\"activeClasses\":[\"Archer\"]", first);
            Assert.Contains("active class Archer level 4 xp 600", HostFixture.RunProcess(root, "", "load"));
            // The early save was read but has no progress, so the backup is used, as in the Backup
            // row of LoadSourceChoice.
            string early = HostFixture.RunProcess(root, "", "load early");
            Assert.Contains("restored it from the backup", early);
            Assert.Contains("active class Archer level 4 xp 600", early);

            // XP past the level-50 bar toward a first star cycle comes back too.
            HostFixture.RunProcess(root, "", "load", "config Creature XP Table Fader:172500,Boar:72500", "equip Bow", "spawn Fader f", "hit f", "kill f", "save");
            Assert.Contains("Archer completed cycle 1", HostFixture.RunProcess(root, "", "load", "equip Bow", "spawn Boar b", "hit b", "kill b"));
        }

        [Fact]
        public void ActivatingSendsTheRosterAndAJoiningPeerGetsRosterAndPerkValues()
        {
            Assert.Contains("sent to everybody: CO_SetActiveClasses(1001, Lancer)", _host.Do("class none", "class Lancer"));
            string join = _host.Do("peer join Di7");
            Assert.Contains("sent to everybody: CO_SetActiveClasses(1001, Lancer)", join);
            Assert.Contains("sent to Di7: CO_SyncPerkConfig(", join);
        }

        [Fact]
        public void AHostSettingReachesClientsAndAPeerSnapshotIsRefused()
        {
            _host.Do("peer join Ed2");
            // A setting change sends each joined peer a snapshot with the new value.
            Assert.Contains("the snapshot to Ed2 holds L50 Rage Duration=11", _host.Do("config L50 Rage Duration 11"));
            // A peer's own snapshot is delivered but not applied, so the value the perks read
            // stays 11.
            string refused = _host.Do("peer rpc Ed2 CO_SyncPerkConfig \"L50 Rage Duration=99\"");
            Assert.Contains("delivered", refused);
            Assert.Equal(11f, typeof(ClassObeliskMod).Assembly.GetType("ValheimClassObelisk.PerkConfig") // the value the perks read
                .GetMethod("RawFloat", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { "RAGE_DURATION", 0f }));

            // The client half: this game a client of the server peer Srv.
            string client = HostFixture.RunProcess(Path.Combine(_host.Root, "j2"), "--client Srv",
                new[] { "peer join Ed3", "peer rpc Ed3 CO_SyncPerkConfig \"L50 Rage Duration=99\"", "peer rpc Srv CO_SyncPerkConfig \"L50 Rage Duration=99\"",
                    // a local edit after the server's values leaves them in force
                    "config L50 Rage Duration 12", "class Brawler", "config Creature XP Table Fader:172500", "equip PlayerUnarmed",
                    "spawn Fader f", "hit f", "kill f", "spawn Troll t", "tick 2" }.Concat(Enumerable.Repeat("attack t", 10)).Append("hud").ToArray());
            // Only the snapshot from the server Srv is applied; Ed3's snapshot, delivered earlier
            // in the output, prints no server message.
            Assert.Contains("Requested perk settings from the host", client);
            int plain = client.IndexOf("CO_SyncPerkConfig from Ed3 delivered");
            Assert.DoesNotContain("Server controls perk balance", client.Substring(0, plain));
            Assert.Contains("Server controls perk balance: applied 1 value(s)", client.Substring(plain));
            // 98.64 s left means Rage ran on the server's 99 even after the later local edit to
            // 12.
            Assert.Contains("SE_Rage \"Rage\" icon perk_rage_128, 98.64 s left", client);
        }

        [Fact]
        public void StarCyclesGivePointsRanksScaleResetCostsXpAndReachTheServer()
        {
            PlayerClassManager.SetPlayerDataDirectly(1001, new PlayerClassData()); // a fresh character
            _host.Do("class Executioner", "equip AxeBronze", "spawn Troll t8", "hit t8");
            string bar = "";
            // Thirteen Fader kills take the Executioner past level 50, which opens the second
            // class slot, and through cycle 1.
            for (int i = 0; i < 13; i++) bar += _host.Do("spawn Fader f8" + i, "hit f8" + i, "kill f8" + i);
            Assert.Contains("Dual Class Unlocked", bar);
            Assert.Contains("Executioner completed cycle 1", bar);
            Assert.Contains("class bonus x1.23", _host.Do("tick 450", "hit t8")); // once the Rending Rhythm stacks have run out
            // Raising Executioner|10 to rank 2 spends the cycle's only point and reports the ranks
            // to the server.
            string raise = _host.Do("star Executioner Executioner|10 2");
            Assert.Contains("1 -> 2 (0 point(s) left)", raise);
            Assert.Contains("rank report from", raise);
            Assert.Contains("class bonus x1.31", _host.Do("tick 450", "hit t8"));
            // The reset costs 1000 XP and leaves 136500 XP spare.
            Assert.Contains("reset 1 perk(s) for 1000 XP (136500 XP spare", _host.Do("star reset Executioner"));
        }

        [Fact]
        public void TheClassDamageBonusMultipliesAClassWeaponsHit()
        {
            _host.Do("class none", "equip SwordIron", "spawn Troll t9", "hit t9");
            Assert.Contains("health 380 -> 325", _host.Do("hit t9"));
            _host.Do("class Sword Master", "spawn Fader f9", "hit f9", "kill f9");
            // Sword Master's x1.07 on the same 55-point hit gives 325 - 58.85 = 266.15.
            Assert.Contains("class bonus x1.07): health 325 -> 266.15", _host.Do("hit t9"));
        }

        [Fact]
        public void XpCurveAndLevelFromXp()
        {
            // Levels 0 and 1 need nothing; levels 2, 10 and 50 need 100, 4500 and 122500 in total.
            Assert.Equal(new[] { 0f, 0f, 100f, 4500f, 122500f }, new[] { 0, 1, 2, 10, 50 }.Select(XPConfigManager.GetTotalXPForLevel));
            // A level counts only once its total is met (4499 is level 9, 4500 is 10); anything
            // below 100 is level 1, and any larger total stops at 50.
            Assert.Equal(new[] { 1, 1, 2, 9, 10, 50 }, new[] { 0f, 99f, 100f, 4499f, 4500f, 1e9f }.Select(XPCurveHelper.GetLevelFromXP));
        }

        /// <summary>
        /// A read save with progress wins; without progress, memory comes next, then the backup;
        /// with neither, the empty save is kept, and an unread save with nothing else gives None.
        /// </summary>
        [Theory]
        [InlineData(true, true, true, true, "Saved")]
        [InlineData(true, false, true, true, "Memory")]
        [InlineData(true, false, false, true, "Backup")]
        [InlineData(true, false, false, false, "Saved")]
        [InlineData(false, false, false, false, "None")]
        public void LoadSourceChoice(bool savedRead, bool savedProgress, bool memory, bool backup, string expected)
        {
            // ForLoad is static and non-public, so it is invoked by reflection and its result is
            // compared through ToString.
            MethodInfo forLoad = typeof(ClassObeliskMod).Assembly.GetType("ValheimClassObelisk.ClassDataRules")
                .GetMethod("ForLoad", BindingFlags.Static | BindingFlags.NonPublic);
            Assert.Equal(expected, forLoad.Invoke(null, new object[] { savedRead, savedProgress, memory, backup }).ToString());
        }

        /// <summary>
        /// Each row passes the rank-1 value as the base: the discount falls from 0.6 to 0.2 and
        /// floors at 0, the capped key stops at 3, and an unregistered key returns the base
        /// unchanged.
        /// </summary>
        [Theory]
        [InlineData("BONEBREAKER_DAMAGE_BONUS", 0.08f, 0.16f, 0.24f)]        // Linear
        [InlineData("COLD_SNAP_1H_HEAVY", 0.2f, 0.27f, 0.34f)]              // Diminishing
        [InlineData("COMBAT_RHYTHM_DURATION", 6f, 9f, 12f)]                 // Duration
        [InlineData("DARK_EFFICIENCY_EITR_MULT", 0.6f, 0.2f, 0f)]           // Discount, floored at 0
        [InlineData("IMPALING_MOMENTUM_THROW_DISTANCE", 30f, 20f, 10f)]     // Descending
        [InlineData("MAGIC_SHOT_REFUND_CHANCE", 0.15f, 0.25f, 0.35f)]       // Steps to the cap
        [InlineData("MAX_POISON_STACKS", 2f, 3f, 3f)]                       // Capped
        [InlineData("CHOPPERS_TRAINING_DAMAGE_BONUS", 0.12f, 0.24f, 0.36f)] // table, scaled by the setting
        [InlineData("NOT_A_STAR_KEY", 5f, 5f, 5f)]                          // unregistered
        public void StarScalingRules(string key, float rank1, float rank2, float rank3)
        {
            Assert.Equal(rank1, ClassStarManager.ScaleAtRank(key, rank1, 1), 4);
            Assert.Equal(rank2, ClassStarManager.ScaleAtRank(key, rank1, 2), 4);
            Assert.Equal(rank3, ClassStarManager.ScaleAtRank(key, rank1, 3), 4);
        }
    }
}
