// The example host's combat prefabs: creatures (small, large, a boss, the blood-magic summon), the
// weapons of every class with their attacks and models, ammunition and the projectiles they fire.
using UnityEngine;

namespace ClassObeliskHost
{
    public static partial class GameWorld
    {
        /// <summary>
        /// The creatures are made first, so the friendly skeleton exists before its sword is handed
        /// to it and before the blood-magic staff's spawn action points at it.
        /// </summary>
        static partial void AddCombatPrefabs(ObjectDB db, ZNetScene scene)
        {
            // Creature<Character> gives the boar no VisEquipment; only the creatures built as
            // Humanoid get one.
            scene.m_prefabs.Add(Creature<Character>("Boar", "$enemy_boar", 10f, Character.Faction.AnimalsVeg, 0.5f, 1f));
            scene.m_prefabs.Add(Creature<Humanoid>("Troll", "$enemy_troll", 600f, Character.Faction.ForestMonsters, 1f, 4f));
            GameObject fader = Creature<Humanoid>("Fader", "$enemy_fader", 20000f, Character.Faction.Boss, 2f, 5f);
            // The boss flag is set after Creature returns, on the Character component it added.
            fader.GetComponent<Character>().m_boss = true;
            scene.m_prefabs.Add(fader);
            GameObject skeleton = Creature<Humanoid>("Skeleton_Friendly", "$enemy_skeleton", 40f, Character.Faction.PlayerSpawned, 0.5f, 1.8f);
            // The summon starts out tamed and in the PlayerSpawned faction.
            skeleton.GetComponent<Character>().m_tamed = true;
            scene.m_prefabs.Add(skeleton);

            var oneHand = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            var twoHand = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            Weapon(db, scene, "SwordIron", "$item_sword_iron", oneHand, Skills.SkillType.Swords, new HitData.DamageTypes { m_slash = 55f },
                Melee(12f, 1.5f), Melee(20f, 1.5f, 3f));
            Weapon(db, scene, "AxeBronze", "$item_axe_bronze", oneHand, Skills.SkillType.Axes, new HitData.DamageTypes { m_slash = 40f, m_chop = 40f },
                Melee(12f, 1.5f), Melee(20f, 1.5f, 2f));
            Weapon(db, scene, "Club", "$item_club", oneHand, Skills.SkillType.Clubs, new HitData.DamageTypes { m_blunt = 12f },
                Melee(10f, 1.5f), Melee(18f, 1.5f, 2f));
            Weapon(db, scene, "KnifeFlint", "$item_knife_flint", oneHand, Skills.SkillType.Knives, new HitData.DamageTypes { m_slash = 10f, m_pierce = 10f },
                Melee(6f, 1.2f), Melee(12f, 1.2f, 3f));
            GameObject spearThrown = Projectile("spear_projectile", 0.5f);
            // The primary attack is a narrow 30° thrust of 2 m for 10 stamina; the secondary
            // throws spearThrown at velocity 25 for 15 stamina and no eitr.
            Weapon(db, scene, "SpearFlint", "$item_spear_flint", oneHand, Skills.SkillType.Spears, new HitData.DamageTypes { m_pierce = 20f },
                Melee(10f, 2f, 1f, 30f), Shot(spearThrown, 15f, 0f, 25f));
            // The secondary attack is a 3 m sweep of 360°, so it reaches all the way round the
            // wielder.
            Weapon(db, scene, "AtgeirBronze", "$item_atgeir_bronze", twoHand, Skills.SkillType.Polearms, new HitData.DamageTypes { m_pierce = 40f },
                Melee(15f, 2.5f, 1f, 30f), Melee(25f, 3f, 1f, 360f));
            // The skeleton's default item is the sword prefab that Weapon returns, which Weapon
            // has also put into ObjectDB and the scene; its Melee costs 0 stamina and it has no
            // secondary attack.
            skeleton.GetComponent<Humanoid>().m_defaultItems = new[]
            {
                Weapon(db, scene, "skeleton_sword_friendly", "$item_skeleton_sword", oneHand, Skills.SkillType.Swords,
                    new HitData.DamageTypes { m_slash = 25f }, Melee(0f, 1.5f), null)
            };
            Weapon(db, scene, "PlayerUnarmed", "$item_unarmed", oneHand, Skills.SkillType.Unarmed, new HitData.DamageTypes { m_blunt = 6f },
                Melee(5f, 1.2f), Melee(10f, 1.2f, 2f));

            // Bows and crossbows shoot what their ammunition fires.
            GameObject bow = Weapon(db, scene, "Bow", "$item_bow", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows,
                new HitData.DamageTypes { m_pierce = 22f }, Shot(null, 8f, 0f, 60f), null);
            // This is the same string that ArrowWood gets as its ammoType below; the crossbow and
            // BoltBone are paired the same way through "$ammo_bolts".
            bow.GetComponent<ItemDrop>().m_itemData.m_shared.m_ammoType = "$ammo_arrows";
            GameObject crossbow = Weapon(db, scene, "CrossbowArbalest", "$item_crossbow_arbalest", ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft,
                Skills.SkillType.Crossbows, new HitData.DamageTypes { m_pierce = 60f }, Shot(null, 10f, 0f, 90f), null);
            crossbow.GetComponent<ItemDrop>().m_itemData.m_shared.m_ammoType = "$ammo_bolts";
            // Only the crossbow's attack is marked as needing a reload; the bow's Shot leaves
            // m_requiresReload unset.
            crossbow.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_requiresReload = true;
            // ModelAmmo builds and registers the "bow_projectile" prefab, makes the ammo item's
            // attack fire it, and gives the item and the projectile this one mesh. The mesh is 0.8
            // m long and centred at z 0.4, so it runs from z 0 to z 0.8.
            ModelAmmo(db, scene, "ArrowWood", "$item_arrow_wood", "$ammo_arrows", Skills.SkillType.Bows, 22f, "bow_projectile",
                Box("arrow_wood_mesh", new Vector3(0.02f, 0.02f, 0.8f), new Vector3(0f, 0f, 0.4f)));
            ModelAmmo(db, scene, "BoltBone", "$item_bolt_bone", "$ammo_bolts", Skills.SkillType.Crossbows, 32f, "arbalest_projectile",
                Box("bolt_bone_mesh", new Vector3(0.025f, 0.025f, 0.5f), new Vector3(0f, 0f, 0.25f)));

            // Staffs: the fire staff throws a fireball, the blood-magic staff raises a skeleton.
            GameObject fireball = Projectile("staff_fireball_projectile", 0.3f);
            // Shot(fireball, 5, 20, 30) costs 5 stamina and 20 eitr per cast and launches the
            // fireball at velocity 30.
            Weapon(db, scene, "StaffFireball", "$item_stafffireball", twoHand, Skills.SkillType.ElementalMagic,
                new HitData.DamageTypes { m_blunt = 40f, m_fire = 60f }, Shot(fireball, 5f, 20f, 30f), null);
            GameObject raise = Prefab("staff_skeleton_action");
            // What this action spawns is the skeleton prefab made at the top of this method.
            raise.AddComponent<SpawnAbility>().m_spawnPrefab = new[] { skeleton };
            // The attack's projectile is the spawn action itself, sent at velocity 0 for 5 stamina
            // and 40 eitr; every damage type is left at its default.
            Weapon(db, scene, "StaffSkeleton", "$item_staffskeleton", oneHand, Skills.SkillType.BloodMagic,
                new HitData.DamageTypes(), Shot(raise, 5f, 40f, 0f), null);
        }

        /// <summary>
        /// Builds a creature prefab of type T with a networked view, a standing capsule, a name,
        /// health, a faction and MonsterAI; callers set anything else on the object it returns.
        /// </summary>
        private static GameObject Creature<T>(string prefab, string name, float health, Character.Faction faction, float radius, float height)
            where T : Character
        {
            GameObject go = Prefab(prefab);
            go.AddComponent<ZNetView>();
            CapsuleCollider body = go.AddComponent<CapsuleCollider>();
            body.radius = radius;
            body.height = height;
            // Centring the capsule at half its height puts its bottom at the origin: the troll,
            // with height 4, gets a centre of y 2 and spans y 0 to 4.
            body.center = Vector3.up * (height / 2f);
            T character = go.AddComponent<T>();
            character.m_name = name;
            character.m_health = health;
            character.m_faction = faction;
            // SkinnedBody and HumanRig both read this VisEquipment, so they only work on creatures
            // built as Humanoid.
            if (character is Humanoid) go.AddComponent<VisEquipment>(); // its hands are set where its rig is made
            go.AddComponent<MonsterAI>();
            return go;
        }

        /// <summary>
        /// Builds one weapon item, fills its shared data with the type, skill, damage and both
        /// attacks (the secondary may be null), gives it a model and registers it. It returns the
        /// prefab so that callers can change it further.
        /// </summary>
        private static GameObject Weapon(ObjectDB db, ZNetScene scene, string prefab, string name, ItemDrop.ItemData.ItemType type,
            Skills.SkillType skill, HitData.DamageTypes damage, Attack attack, Attack secondary)
        {
            GameObject go = Item(prefab, name, 1, 2f);
            ItemDrop.ItemData.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_itemType = type;
            shared.m_skillType = skill;
            shared.m_damages = damage;
            shared.m_attack = attack;
            shared.m_secondaryAttack = secondary;
            // Its model in hand: a haft, on an axe with a thin blade off one side of its head.
            Mesh haft = Box(prefab + "_mesh", new Vector3(0.04f, 0.04f, 0.7f), new Vector3(0f, 0f, 0.25f));
            // The haft is 0.7 m along +Z and centred at z 0.25, so it spans z −0.1 to 0.6. For
            // axes, Box appends a blade to the haft's geometry that runs from y 0 to 0.2 and from
            // z 0.44 to 0.6, flush with the head's end on one side.
            Shape(go, prefab, skill == Skills.SkillType.Axes ? Box(prefab + "_mesh", new Vector3(0.01f, 0.2f, 0.16f), new Vector3(0f, 0.1f, 0.52f), haft) : haft);
            // Each weapon goes into both ObjectDB's items and the scene's prefabs.
            db.m_items.Add(go);
            scene.m_prefabs.Add(go);
            return go;
        }

        /// <summary>
        /// Ammunition carries pierce damage only, and its attack holds nothing but the projectile;
        /// ModelAmmo calls this and then adds the model.
        /// </summary>
        private static void Ammo(ObjectDB db, ZNetScene scene, string prefab, string name, string ammoType, Skills.SkillType skill, float pierce, GameObject projectile)
        {
            GameObject go = Item(prefab, name, 100, 0.1f);
            ItemDrop.ItemData.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Ammo;
            shared.m_skillType = skill;
            shared.m_ammoType = ammoType;
            shared.m_damages = new HitData.DamageTypes { m_pierce = pierce };
            shared.m_attack = new Attack { m_attackProjectile = projectile };
            db.m_items.Add(go);
            scene.m_prefabs.Add(go);
        }

        /// <summary>
        /// Makes a projectile prefab with a networked view and the given ray radius. It is not
        /// added to the scene here, so callers such as ModelAmmo register it themselves.
        /// </summary>
        private static GameObject Projectile(string prefab, float rayRadius)
        {
            GameObject go = Prefab(prefab);
            go.AddComponent<ZNetView>();
            go.AddComponent<Projectile>().m_rayRadius = rayRadius;
            return go;
        }

        /// <summary>
        /// For example, Melee(20f, 1.5f, 3f) gives a horizontal swing that costs 20 stamina,
        /// reaches 1.5 m and deals triple damage over the default 90° arc.
        /// </summary>
        private static Attack Melee(float stamina, float range, float multiplier = 1f, float angle = 90f) => new Attack
        {
            m_attackType = Attack.AttackType.Horizontal, m_attackStamina = stamina, m_attackRange = range,
            m_damageMultiplier = multiplier, m_attackAngle = angle
        };

        /// <summary>
        /// Shot sets no range or angle; a null projectile, as on the bow and crossbow, leaves the
        /// projectile to the ammunition.
        /// </summary>
        private static Attack Shot(GameObject projectile, float stamina, float eitr, float velocity) => new Attack
        {
            m_attackType = Attack.AttackType.Projectile, m_attackProjectile = projectile, m_attackStamina = stamina,
            m_attackEitr = eitr, m_projectileVel = velocity
        };
    }
}
