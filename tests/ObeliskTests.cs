/*
 * Exercises the class obelisk in a running game: placing it against its recipe, its emblems
 * lighting for a nearby active class, the class panel's activation limits, the star panel's ranks,
 * and Russian text. Tests send text verbs through _host.Do and assert on the returned text, or
 * read PlayerClassManager directly. Each test begins with FreshCharacter, which wipes the local
 * player's class data and closes the panels, because the tests share one host and its state
 * carries over from test to test.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ClassObeliskTests
{
    [Collection("host")]
    public class ObeliskTests
    {
        private readonly HostFixture _host;
        public ObeliskTests(HostFixture host) { _host = host; }

        private static Player Me => Player.m_localPlayer;

        /// <summary>A fresh character with no class, standing at the origin, the panels closed.</summary>
        private void FreshCharacter()
        {
            // An empty PlayerClassData replaces whatever classes and XP an earlier test left.
            PlayerClassManager.SetPlayerDataDirectly(Me.GetPlayerID(), new PlayerClassData());
            Me.transform.position = Vector3.zero;
            _host.Do("click Close");
            _host.Do("tick 1");
        }

        private GameObject PlaceObelisk()
        {
            _host.Do("give Wood 5");
            _host.Do("give Stone 5");
            // A successful placement reports the clone's name; a missing material gives a
            // needs-line instead, as the first test shows.
            Assert.Contains("placed ClassObelisk(Clone)", _host.Do("place ClassObelisk"));
            _host.Do("tick 2");
            // Obelisks placed by earlier tests stay in the scene, so the last one found is taken.
            return Object.FindObjectsOfType<ClassObeliskInteract>().Last().gameObject;
        }

        /// <summary>
        /// Sends the CO_AwardClassXP RPC that kill credit also prints, addressed by the local
        /// player's id.
        /// </summary>
        private static void AwardXp(string cls, float xp) =>
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "CO_AwardClassXP", Me.GetPlayerID(), cls, xp);

        [Fact]
        public void PlacingTheObeliskPaysItsRecipeAndBuildsItsLook()
        {
            FreshCharacter();
            // With all wood gone, the placement must fail as 5 needed, 0 held, and take none of
            // the 5 Stone.
            Me.GetInventory().RemoveItem("$item_wood", Me.GetInventory().CountItems("$item_wood"));
            _host.Do("give Stone 5");
            Assert.Contains("needs 5 Wood, has 0", _host.Do("place ClassObelisk"));
            Assert.Equal(5, Me.GetInventory().CountItems("$item_stone"));

            GameObject obelisk = PlaceObelisk();
            // PlaceObelisk brought Stone to 10 and placing took 5, leaving 5.
            Assert.Equal(5, Me.GetInventory().CountItems("$item_stone"));
            Transform model = obelisk.transform.Find("ObeliskModel");
            // There is one emblem per class, 10 in all, matching the gallery's 10 hero cards; each
            // crack light needs a Light component.
            Assert.Equal(10, model.Cast<Transform>().Count(t => t.name.StartsWith("MAT_Emblem_")));
            Assert.Equal(4, model.Cast<Transform>().Count(t => t.name.StartsWith("ObeliskCrackLight") && t.GetComponent<Light>() != null));
            Assert.NotEmpty(obelisk.transform.Find("ObeliskCrackSparks").GetComponentsInChildren<ParticleSystem>());
            Assert.True(obelisk.GetComponent<BoxCollider>().size.y > 2f);
            // The PNG in the config folder is the stone surface, bottom row first as the engine holds it.
            var surface = (Texture2D)model.Find("MAT_Stone").GetComponent<Renderer>().sharedMaterial.mainTexture;
            Assert.Equal(2, surface.width);
            // With width 2, index 3 of the bottom-first array is the right pixel of the second
            // row, and its red channel must be 200.
            Assert.Equal(200, surface.GetPixels32()[3].r);
            // The model's file has no normals: the stone's sides face sideways, not up.
            Assert.Contains(model.Find("MAT_Stone").GetComponent<MeshFilter>().sharedMesh.normals, n => Mathf.Abs(n.y) < 0.1f);
        }

        [Fact]
        public void PlayersNearAnObeliskLightTheirClassEmblems()
        {
            FreshCharacter();
            GameObject obelisk = PlaceObelisk();
            Assert.Equal(ClassActivationResult.Activated, PlayerClassManager.ActivateClass(Me, "Sword Master"));
            // Emblem names drop the space in the class name, so Sword Master is
            // MAT_Emblem_SwordMaster.
            Color Emission(string cls) => obelisk.transform.Find("ObeliskModel/MAT_Emblem_" + cls)
                .GetComponent<Renderer>().sharedMaterial.GetColor("_EmissionColor");

            _host.Do("tick 30");
            Assert.True(Emission("SwordMaster").maxColorComponent > Emission("Archer").maxColorComponent);

            // 30 units away and 200 ticks later, the Sword Master emblem must match the unlit
            // Archer color exactly.
            Me.transform.position = new Vector3(30f, 0f, 0f);
            _host.Do("tick 200");
            Assert.Equal(Emission("Archer"), Emission("SwordMaster"));
        }

        [Fact]
        public void TheClassPanelActivatesAndDropsClassesWithinTheLimit()
        {
            FreshCharacter();
            PlaceObelisk();
            Assert.Contains("used ClassObelisk", _host.Do("interact ClassObelisk"));
            string gallery = _host.Do("ui");
            Assert.Equal(10, gallery.Split('\n').Count(l => l.Contains("[Hero_")));
            Assert.Contains("Active Classes\n  No active class selected.", gallery);

            _host.Do("click Hero_Sword Master");
            Assert.Contains("• Lv10</color> – ???", _host.Do("ui"));
            _host.Do("click Activate");
            Assert.True(PlayerClassManager.GetPlayerData(Me).IsClassActive("Sword Master"));
            // 150 XP is past the level-2 bar at 100, leaving 50 of the next 200, which the panel
            // below shows as 25%.
            AwardXp("Sword Master", 150f);

            // A second class needs a class at level 50.
            _host.Do("click Back");
            Assert.Contains("Sword Master — Level 2</color>\n  <color=#00FFFF>XP: 50 / 200 (25%) to next level", _host.Do("ui"));
            _host.Do("click Hero_Archer");
            _host.Do("click Activate");
            Assert.Contains("Reach level 50 to unlock a second active class.", _host.Do("ui"));
            Assert.False(PlayerClassManager.GetPlayerData(Me).IsClassActive("Archer"));

            // GetTotalXPForLevel(50) is 122500; added to the 150 already held, it reaches level
            // 50, the cap, which opens the second slot.
            AwardXp("Sword Master", XPConfigManager.GetTotalXPForLevel(50));
            _host.Do("click Back");
            string section = _host.Do("ui");
            Assert.Contains("Level 50</color>\n  <color=#00FFFF>Max Level Reached", section);
            Assert.Contains("A second class slot is available", section);
            _host.Do("click Hero_Archer");
            _host.Do("click Activate");
            Assert.True(PlayerClassManager.GetPlayerData(Me).IsClassActive("Archer"));
            _host.Do("click Back");
            _host.Do("click Hero_Lancer");
            _host.Do("click Activate");
            // Sword Master and Archer are active, so a third class is refused.
            Assert.Contains("Class limit reached", _host.Do("ui"));

            // The perk window shows the unlocked perks with their live numbers.
            _host.Do("click Back");
            _host.Do("click Hero_Sword Master");
            Assert.Contains("+7%", _host.Do("ui"));
            _host.Do("click Deactivate");
            Assert.False(PlayerClassManager.GetPlayerData(Me).IsClassActive("Sword Master"));
        }

        [Fact]
        public void TheStarPanelRaisesAndResetsRanks()
        {
            FreshCharacter();
            PlaceObelisk();
            // 2.5 times the level-50 total, 306250 XP, yields one unspent star point.
            PlayerClassManager.ActivateClass(Me, "Lancer");
            AwardXp("Lancer", XPConfigManager.GetTotalXPForLevel(50) * 2.5f);
            _host.Do("interact ClassObelisk");
            _host.Do("click Hero_Lancer");
            _host.Do("click Perk Upgrades");
            string panel = _host.Do("ui");
            Assert.Contains("1 unspent point(s)", panel);
            Assert.Contains("Lv 1/3", panel);

            _host.Do("click Upgrade");
            panel = _host.Do("ui");
            Assert.Contains("0 unspent point(s)", panel);
            Assert.Contains("Lv 2/3", panel);

            // With no points left, the upgrade is refused and the rank stays at 2.
            _host.Do("click Upgrade");
            panel = _host.Do("ui");
            Assert.Contains("Lv 2/3", panel);
            Assert.Contains("not enough points", panel);

            // The XP button resets the raised perk and returns its point.
            _host.Do("click XP");
            panel = _host.Do("ui");
            Assert.Contains("reset 1 perk(s)", panel);
            Assert.DoesNotContain("Lv 2/3", panel);
            Assert.Contains("1 unspent point(s)", panel);
        }

        [Fact]
        public void RussianTextReachesThePanels()
        {
            FreshCharacter();
            PlaceObelisk();
            // The finally block restores English on the shared host even if an assertion fails, so
            // later tests see English text.
            _host.Do("lang Russian");
            try
            {
                _host.Do("interact ClassObelisk");
                string gallery = _host.Do("ui");
                Assert.Contains("Активные классы светятся золотом", gallery);
                _host.Do("click Hero_Wizard");
                Assert.Contains("Улучшения навыков", _host.Do("ui"));
                // The Russian label opens the upgrades panel, and the -1000 button produces the
                // result line the audit checks.
                _host.Do("click Улучшения навыков", "click -1000");
                Assert.Contains("reset costs {0} XP", _host.Do("cmd loc Audit")); // the star panel's result line goes through Loc
            }
            finally
            {
                _host.Do("lang English");
            }
        }
    }
}
