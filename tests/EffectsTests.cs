/*
 * Checks, through the shared host, that class effects go out to nearby peers as VWC_ClassFx and
 * that effects sent by a peer are replayed here. It also checks that status effects get the class
 * looks, scaled by damage per second, and that arrows and ice shards leave their pieces.
 * ClasslessBow clears the class and all ammunition first, so only the equipped arrows fly. The
 * look-level ladders are also called directly by reflection.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace ClassObeliskTests
{
    [Collection("host")]
    public class EffectsTests
    {
        private readonly HostFixture _host;
        public EffectsTests(HostFixture host) { _host = host; }

        /// <summary>No class (no free Magic Shot arrows), no other ammunition: a bow with the modelled arrows.</summary>
        private string ClasslessBow()
        {
            Inventory bag = Player.m_localPlayer.GetInventory();
            // The ammunition is copied with ToList before removal, because removing items while
            // enumerating the inventory's own list would break the loop.
            foreach (var ammo in bag.GetAllItems().Where(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo).ToList())
                bag.RemoveItem(ammo, ammo.m_stack);
            return _host.Do("class none", "equip Bow", "equip ArrowFlint");
        }

        [Fact]
        public void AClassEffectGoesOutAsVwcClassFxAndAPeersEffectIsReplayedHere()
        {
            ClasslessBow();
            _host.Do("peer join Fx27", "spawn Greydwarf e27");
            // Effects go out only when another player is within 80 m: the creature stands by the peer.
            Character.GetAllCharacters().Last().transform.position = Player.GetAllPlayers().Last().transform.position + UnityEngine.Vector3.forward * 10f;
            Assert.Matches("sent to everybody: VWC_ClassFx Stuck A=.* Z1=Greydwarf", _host.Do("shoot e27"));
            // Each entry pairs the effect name sent by the peer with the suffix of the ClassFx
            // object the replay must make, so "Impale impale" expects "made ClassFx_impale".
            string[] perClass = { "SearingHit searing", "Deadeye deadeye", "StealthStrike stealth_strike", "SpiritHit iron_fist", "EmpoweredHit guard_empowered",
                                  "ColdSteelHit cold_steel", "Execute execute", "Impale impale", "BloodPact blood_pact", "ArcaneSurge arcane_surge" };
            foreach (string[] fx in perClass.Select(p => p.Split(' ')))
            {
                string replay = _host.Do("peer send Fx27 " + fx[0] + " A=e27 B=1,0,0");
                Assert.Contains("VWC_ClassFx from Fx27: " + fx[0] + " A=(", replay);
                Assert.Contains("made ClassFx_" + fx[1] + " @", replay);
            }
        }

        [Fact]
        public void StatusLooksAreTheClassLooksScaledToDpsAndTheGameLookStaysWhenOff()
        {
            _host.Do("spawn Greydwarf e28", "peer join Fx28");
            string burn = _host.Do("burn e28 4");
            Assert.Contains("status Burning 4.98 s left, start effects: sfx_Burning", burn); // the game's look is sound-only
            Assert.Contains("ClassFx_burn @(", burn);
            Assert.Contains("FxAttachment level 2", burn); // 4 dps on 1000 health: past 3 dps -> level 2
            Assert.Contains("made ClassFx_venom", _host.Do("poison e28 3"));
            Assert.Contains("made ClassFx_frost", _host.Do("frost e28 5"));
            Assert.Contains("made ClassFx_spirit", _host.Do("spirit e28 8"));
            Assert.Contains("[FxAttachment level 2, FxCrackle]", _host.Do("peer send Fx28 Status Z1=e28 I1=4 F1=3 I2=2502")); // 2 stacks
            Assert.Contains("start effects: sfx_Lightning", _host.Do("shock e28 5")); // marked by the class shock
            Assert.Contains("ClassFx_bleed", _host.Do("peer send Fx28 Bleed Z1=e28 F1=5 I1=3"));

            // A fresh Boar is burned while Class Status Looks is off. The finally turns the
            // setting back on, because later tests share this host and its config.
            _host.Do("spawn Boar e28b", "config Class Status Looks false");
            try { Assert.Contains("made vfx_Burning(Clone)", _host.Do("burn e28b 10")); }
            finally { _host.Do("config Class Status Looks true"); }
        }

        [Theory]
        [InlineData("BurnLevel", 2.9f, 1)]
        [InlineData("BurnLevel", 3f, 2)]
        [InlineData("BurnLevel", 10.5f, 5)]
        [InlineData("PoisonLevel", 10f, 3)]
        public void LookLevelsClimbTheDamageLadder(string ladder, float dps, int level)
        {
            MethodInfo rule = typeof(ClassObeliskMod).Assembly.GetType("ValheimClassObelisk.Fx.BodyStatusFx").GetMethod(ladder);
            // The cases fix the ladder's edges: 2.9 dps gives level 1 and 3 dps gives level 2, so
            // 3 is the first value on level 2. The method is called as static, with null for its
            // first parameter.
            Assert.Equal(level, rule.Invoke(null, new object[] { null, dps }));
        }

        [Fact]
        public void ArrowsStayInTheStruckBoneAtMostTwelveAndABrokenOneDropsItsEnd()
        {
            string all = ClasslessBow() + _host.Do("spawn Greydwarf e29");
            // Seeding Unity's random generator makes the breaks in this series of shots the same
            // on every run.
            UnityEngine.Random.InitState(29);
            // Thirteen shots fill the bone; a few more, while none has broken yet (each breaks at 30 %).
            for (int i = 0; i < 13 || (i < 20 && !all.Contains("made ClassFx_thrown")); i++) all += _host.Do("shoot e29");
            // The loop fires at least 13 shots and at most 20. Past 13 it stops at the first
            // broken end, so a first break on the fifteenth shot ends it there.
            Assert.Contains("made ClassFx_stuck @(", all);
            Assert.Contains(" on Greydwarf(Clone)/Visual/Hips", all);
            // Only the last "stuck in it" line is checked, which is the count after the final
            // shot, so the bone holds 12 even after more than 12 hits.
            Assert.Contains("stuck in it: 12", all.Split('\n').Last(l => l.Contains("stuck in it")));
            Assert.Contains("made ClassFx_thrown", all); // the broken end falls
            Assert.Contains("made ClassFx_arrow_snap", all);
        }

        [Fact]
        public void TheIceShardShowsItsIcicleAndShatterAndLaunchesWithSoundOnly()
        {
            string cast = _host.Do("spawn Greydwarf e30", "equip StaffIceShards", "cast e30");
            Assert.Contains("made icicle @", cast);
            Assert.Contains("made ClassFx_icicle_hit", cast);
            // The pieces are counted rather than searched for, so the shatter must make exactly
            // five.
            Assert.Equal(5, Regex.Matches(cast, "made icicle_piece").Count);
            Assert.Contains("made sfx_iceshard_launch(Clone)", cast);
            Assert.DoesNotContain("vfx_iceshard", cast);
        }
    }
}
