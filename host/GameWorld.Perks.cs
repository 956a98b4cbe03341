// The example host's prefabs for the perks: a creature that fights back with a weapon (to block and
// parry), a shield, the bow's draw and the crossbow's reload, gear that slows (an atgeir, a greatsword),
// and the player's model (an animator with spine bones, as the game's player has).
using UnityEngine;

namespace ClassObeliskHost
{
    public static partial class GameWorld
    {
        static partial void AddPerksPrefabs(ObjectDB db, ZNetScene scene)
        {
            GameObject goblin = Creature<Humanoid>("Goblin", "$enemy_goblin", 300f, Character.Faction.PlainsMonsters, 0.5f, 1.6f);
            goblin.GetComponent<Humanoid>().m_defaultItems = new[]
            {
                Weapon(db, scene, "GoblinSword", "$item_goblin_sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords,
                    new HitData.DamageTypes { m_slash = 8f }, Melee(0f, 1.5f), null)
            };
            scene.m_prefabs.Add(goblin);
            GameObject shield = Item("ShieldWood", "$item_shield_wood", 1, 4f);
            ItemDrop.ItemData.SharedData shared = shield.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Shield;
            shared.m_skillType = Skills.SkillType.Blocking;
            shared.m_blockPower = 20f;
            shared.m_timedBlockBonus = 2f;
            Shape(shield, "ShieldWood", Box("shield_wood_mesh", new Vector3(0.6f, 0.6f, 0.04f), Vector3.zero));
            db.m_items.Add(shield);
            scene.m_prefabs.Add(shield);

            // The bow draws for a second before it shoots, the crossbow reloads for two after each bolt;
            // the atgeir and a greatsword slow their carrier.
            ItemDrop.ItemData.SharedData Shared(string name) => db.m_items.Find(i => i.name == name).GetComponent<ItemDrop>().m_itemData.m_shared;
            Shared("Bow").m_attack.m_bowDraw = true;
            Shared("Bow").m_attack.m_drawDurationMin = 1f;
            Shared("CrossbowArbalest").m_attack.m_reloadTime = 2f;
            Shared("AtgeirBronze").m_movementModifier = -0.05f;
            Weapon(db, scene, "THSwordKrom", "$item_thswordkrom", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Swords,
                new HitData.DamageTypes { m_slash = 100f }, Melee(20f, 2f), Melee(30f, 2f, 1.5f)).GetComponent<ItemDrop>().m_itemData.m_shared.m_movementModifier = -0.05f;
            Shared("AtgeirBronze").m_animationState = ItemDrop.ItemData.AnimationState.Atgeir;
            Shared("THSwordKrom").m_animationState = ItemDrop.ItemData.AnimationState.Greatsword;
        }

        /// <summary>The player's visual: an animator with the spine chain, the hands its equipment hangs from, and the animation events component.</summary>
        static partial void AddPlayerModel(GameObject player)
        {
            var visual = new GameObject("Visual");
            visual.transform.SetParent(player.transform, false);
            visual.AddComponent<Animator>();
            visual.AddComponent<CharacterAnimEvent>();
            Transform parent = visual.transform;
            foreach (string bone in new[] { "Hips", "Spine", "Spine1", "Spine2" })
            {
                var b = new GameObject(bone);
                b.transform.SetParent(parent, false);
                b.transform.localPosition = Vector3.up * (bone == "Hips" ? 1f : 0.15f);
                parent = b.transform;
            }
            VisEquipment equipment = player.AddComponent<VisEquipment>();
            foreach (float x in new[] { -1f, 1f })
            {
                var hand = new GameObject(x < 0f ? "LeftHand" : "RightHand").transform;
                hand.SetParent(parent, false);
                hand.localPosition = new Vector3(0.35f * x, -0.45f, 0.2f); // at the sides, a little ahead
                if (x < 0f) equipment.m_leftHand = hand; else equipment.m_rightHand = hand;
            }
        }
    }
}
