// The example host's prefabs for the Bulwark, Crusher, Executioner, Warlock and Wizard perks: a tree
// and a log to chop, foods, a worn armour piece, heavy gear, a hard-hitting brute and a creature that bleeds.
using UnityEngine;

namespace ClassObeliskHost
{
    public static partial class GameWorld
    {
        /// <summary>
        /// Runs from CreateDatabases while the _GameMain object is still inactive, so every prefab
        /// added here is in db.m_items or scene.m_prefabs before ObjectDB and ZNetScene wake and
        /// read those lists.
        /// </summary>
        static partial void AddUpkeepPrefabs(ObjectDB db, ZNetScene scene)
        {
            GameObject beech = Prefab("Beech1");
            beech.AddComponent<ZNetView>();
            // The capsule is 8 m tall with its centre 4 m up, so the trunk runs from the root's
            // origin at ground level to 8 m.
            CapsuleCollider trunk = beech.AddComponent<CapsuleCollider>();
            trunk.radius = 0.4f;
            trunk.height = 8f;
            trunk.center = Vector3.up * 4f;
            beech.AddComponent<TreeBase>().m_health = 200f;
            scene.m_prefabs.Add(beech);
            GameObject log = Prefab("BeechLog");
            log.AddComponent<ZNetView>();
            BoxCollider body = log.AddComponent<BoxCollider>();
            // The log lies along X, 4 m long; a centre of 0.4 m up puts the bottom of its 0.8 m
            // thick box on the ground.
            body.size = new Vector3(4f, 0.8f, 0.8f);
            body.center = Vector3.up * 0.4f;
            log.AddComponent<TreeLog>().m_health = 300f;
            scene.m_prefabs.Add(log);

            // Heavy gear that slows its carrier, and a brute that hits hard enough to fill a block.
            var twoHand = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            // Weapon returns the weapon's GameObject, and the lines after it change that prefab's
            // shared item data, which gives the sledge a -0.05 movement modifier, 20 weight and
            // the two-handed club animation.
            GameObject sledge = Weapon(db, scene, "SledgeIron", "$item_sledge_iron", twoHand, Skills.SkillType.Clubs, new HitData.DamageTypes { m_blunt = 60f },
                Melee(20f, 2f), Melee(30f, 2f, 1.5f));
            sledge.GetComponent<ItemDrop>().m_itemData.m_shared.m_movementModifier = -0.05f;
            sledge.GetComponent<ItemDrop>().m_itemData.m_shared.m_weight = 20f;
            sledge.GetComponent<ItemDrop>().m_itemData.m_shared.m_animationState = ItemDrop.ItemData.AnimationState.TwoHandedClub;
            GameObject battleaxe = Weapon(db, scene, "Battleaxe", "$item_battleaxe", twoHand, Skills.SkillType.Axes,
                new HitData.DamageTypes { m_slash = 60f, m_chop = 40f }, Melee(18f, 2f), Melee(28f, 2f, 1.5f));
            battleaxe.GetComponent<ItemDrop>().m_itemData.m_shared.m_movementModifier = -0.05f;
            battleaxe.GetComponent<ItemDrop>().m_itemData.m_shared.m_weight = 15f;
            battleaxe.GetComponent<ItemDrop>().m_itemData.m_shared.m_animationState = ItemDrop.ItemData.AnimationState.TwoHandedAxe;
            // Item makes a one-item stack of type Material and registers it nowhere, so the
            // shield's type, skill and block values are set here and it is added to both lists by
            // hand below.
            GameObject shield = Item("ShieldBanded", "$item_shield_banded", 1, 10f);
            ItemDrop.ItemData.SharedData guard = shield.GetComponent<ItemDrop>().m_itemData.m_shared;
            guard.m_itemType = ItemDrop.ItemData.ItemType.Shield;
            guard.m_skillType = Skills.SkillType.Blocking;
            guard.m_blockPower = 60f;
            guard.m_timedBlockBonus = 1.5f;
            guard.m_movementModifier = -0.05f;
            Shape(shield, "ShieldBanded", Box("shield_banded_mesh", new Vector3(0.7f, 0.7f, 0.05f), Vector3.zero));
            db.m_items.Add(shield);
            scene.m_prefabs.Add(shield);
            // The brute has 800 health and carries one GoblinClub dealing 60 blunt, the same blunt
            // as the sledge.
            GameObject brute = Creature<Humanoid>("GoblinBrute", "$enemy_goblinbrute", 800f, Character.Faction.PlainsMonsters, 0.6f, 2.2f);
            brute.GetComponent<Humanoid>().m_defaultItems = new[]
            {
                Weapon(db, scene, "GoblinClub", "$item_goblin_club", twoHand, Skills.SkillType.Clubs,
                    new HitData.DamageTypes { m_blunt = 60f }, Melee(0f, 2f), null)
            };
            scene.m_prefabs.Add(brute);

            // Arguments are health, stamina, eitr, then regen: the meat gives 30 health, 10
            // stamina, no eitr and 2 regen, while the magecap gives 25 of each and 1 regen.
            Food(db, scene, "CookedMeat", "$item_cookedmeat", 30f, 10f, 0f, 2f);
            Food(db, scene, "MushroomMagecap", "$item_magecap", 25f, 25f, 25f, 1f);

            // The chest is registered like the shield, as one item of 10 weight, and only its slot
            // type and 8 armour change.
            GameObject chest = Item("ArmorBronzeChest", "$item_chest_bronze", 1, 10f);
            chest.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Chest;
            chest.GetComponent<ItemDrop>().m_itemData.m_shared.m_armor = 8f;
            db.m_items.Add(chest);
            scene.m_prefabs.Add(chest);

            // A large creature whose hits spout red blood (the "blood_drop" particle burst).
            GameObject blood = Prefab("vfx_lox_hit");
            // The particle system hangs from a child of the hit prefab rather than its root, under
            // the name blood_drops.
            GameObject drops = new GameObject("blood_drops");
            drops.transform.SetParent(blood.transform, false);
            ParticleSystem system = drops.AddComponent<ParticleSystem>();
            var main = system.main;
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.6f, 0.05f, 0.03f));
            (drops.GetComponent<ParticleSystemRenderer>() ?? drops.AddComponent<ParticleSystemRenderer>()).sharedMaterial = new Material(Shader.Find("Standard")) { name = "blood_drop" };
            GameObject lox = Creature<Humanoid>("Lox", "$enemy_lox", 1000f, Character.Faction.PlainsMonsters, 1f, 2.5f);
            // The Lox's hit effects become a list with only the blood prefab in it.
            lox.GetComponent<Character>().m_hitEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = blood } };
            scene.m_prefabs.Add(lox);
        }

        /// <summary>
        /// Makes a registered consumable with a stack of 20 and a weight of 1, and every food made
        /// here burns for 1200 s.
        /// </summary>
        private static void Food(ObjectDB db, ZNetScene scene, string prefab, string name, float health, float stamina, float eitr, float regen)
        {
            GameObject go = Item(prefab, name, 20, 1f);
            ItemDrop.ItemData.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            shared.m_food = health;
            shared.m_foodStamina = stamina;
            shared.m_foodEitr = eitr;
            shared.m_foodRegen = regen;
            shared.m_foodBurnTime = 1200f;
            db.m_items.Add(go);
            scene.m_prefabs.Add(go);
        }
    }
}
