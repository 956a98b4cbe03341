// The example host's prefabs for the combat marks: the ground (terrain the whole play area stands
// on) and the weather, a rock and a roof to put down, a throwing spear the attack gives up as it
// flies, a deer whose ragdoll keeps its loot, and a blob that leaves no ragdoll of its own.
using UnityEngine;

namespace ClassObeliskHost
{
    public static partial class GameWorld
    {
        static partial void AddMarksPrefabs(ObjectDB db, ZNetScene scene)
        {
            // The ground: flat terrain at height 0 under the play area; the weather of the world.
            var ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
            Object.DontDestroyOnLoad(ground);
            ground.AddComponent<Heightmap>().m_width = 400f;
            BoxCollider soil = ground.AddComponent<BoxCollider>();
            soil.size = new Vector3(400f, 2f, 400f);
            soil.center = Vector3.down;
            var weather = new GameObject("_Weather");
            Object.DontDestroyOnLoad(weather);
            weather.AddComponent<EnvMan>();

            // A rock (hard) and a wooden roof on posts (it covers what lies under it).
            GameObject rock = Prefab("Rock_stone");
            rock.AddComponent<ZNetView>();
            BoxCollider stone = rock.AddComponent<BoxCollider>();
            stone.size = new Vector3(3f, 0.6f, 3f);
            stone.center = Vector3.up * 0.3f;
            scene.m_prefabs.Add(rock);
            GameObject roof = Prefab("wood_roof");
            roof.AddComponent<ZNetView>();
            BoxCollider boards = roof.AddComponent<BoxCollider>();
            boards.size = new Vector3(4f, 0.2f, 4f);
            boards.center = Vector3.up * 3f;
            scene.m_prefabs.Add(roof);

            // A throwing spear: the throw takes it out of the hand, the projectile gives it back as an item where it lands.
            GameObject flying = Projectile("spear_bronze_projectile", 0.3f);
            flying.GetComponent<global::Projectile>().m_respawnItemOnHit = true;
            flying.GetComponent<global::Projectile>().m_ttl = 2f;
            // The item comes back a metre behind the point, so its head is where the point struck.
            flying.GetComponent<global::Projectile>().m_spawnOffset = new Vector3(0f, 0f, -1f);
            Attack throwing = Shot(flying, 15f, 0f, 25f);
            throwing.m_consumeItem = true;
            Weapon(db, scene, "SpearBronze", "$item_spear_bronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Spears,
                new HitData.DamageTypes { m_pierce = 35f }, Melee(10f, 2f, 1f, 30f), throwing);

            // A deer: its death leaves a ragdoll of four parts that holds its loot (hide and meat).
            GameObject hide = Item("DeerHide", "$item_deerhide", 50, 1f);
            db.m_items.Add(hide);
            scene.m_prefabs.Add(hide);
            GameObject deer = Creature<Character>("Deer", "$enemy_deer", 30f, Character.Faction.AnimalsVeg, 0.5f, 1.4f);
            CharacterDrop loot = deer.AddComponent<CharacterDrop>();
            loot.m_drops.Add(new CharacterDrop.Drop { m_prefab = hide, m_amountMin = 2, m_amountMax = 2 });
            GameObject body = Prefab("Deer_ragdoll");
            body.AddComponent<ZNetView>();
            foreach (Vector3 at in new[] { new Vector3(0f, 0.5f, 0.5f), new Vector3(0f, 0.5f, -0.5f), new Vector3(0f, 0.9f, 0.9f), new Vector3(0f, 0.3f, 0f) })
            {
                GameObject part = Shape(body, "part", Box("deer_part", new Vector3(0.4f, 0.4f, 0.6f), Vector3.zero));
                part.transform.localPosition = at;
                part.AddComponent<Rigidbody>().mass = 10f;
                part.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.4f, 0.6f);
            }
            body.AddComponent<Ragdoll>();
            deer.GetComponent<Character>().m_deathEffects = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = body } } };
            scene.m_prefabs.Add(body);
            scene.m_prefabs.Add(deer);

            // A blob: the game gives it no ragdoll; the plug-in's limp body makes it a puddle.
            GameObject blob = Creature<Character>("Blob", "$enemy_blob", 50f, Character.Faction.Undead, 0.6f, 0.8f);
            var visual = new GameObject("Visual");
            visual.transform.SetParent(blob.transform, false);
            Shape(visual, "blob_body", Box("blob_mesh", new Vector3(1.2f, 0.8f, 1.2f), Vector3.up * 0.4f));
            scene.m_prefabs.Add(blob);
        }
    }
}
