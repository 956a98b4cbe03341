// The example host's prefabs for the combat marks: the ground (terrain the whole play area stands
// on) and the weather, a rock and a roof to put down, a throwing spear the attack gives up as it
// flies, fire arrows, a deer whose ragdoll keeps its loot, and creatures that leave no ragdoll of their own:
// a blob, a ghost and a skeleton (a biped rig named by its animator's human avatar).
using System.Linq;
using UnityEngine;

namespace ClassObeliskHost
{
    public static partial class GameWorld
    {
        static partial void AddMarksPrefabs(ObjectDB db, ZNetScene scene)
        {
            // The ground: flat terrain at height 0 under the play area (8 km across, as far as the host's
            // sessions and tests go); the weather of the world.
            var ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
            Object.DontDestroyOnLoad(ground);
            ground.AddComponent<Heightmap>().m_width = 8000f;
            BoxCollider soil = ground.AddComponent<BoxCollider>();
            soil.size = new Vector3(8000f, 2f, 8000f);
            soil.center = Vector3.down;
            var weather = new GameObject("_Weather");
            Object.DontDestroyOnLoad(weather);
            weather.AddComponent<EnvMan>();

            // A rock (hard) and a wooden roof on posts (it covers what lies under it).
            GameObject rock = Prefab("Rock_stone");
            rock.layer = LayerMask.NameToLayer("static_solid"); // the game's rocks' layer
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
            // The spear and its flight share one model: two metres round the middle, the head a metre ahead along +Z.
            Mesh spear = Box("spear_bronze_mesh", new Vector3(0.04f, 0.04f, 2f), Vector3.zero);
            flying.GetComponent<global::Projectile>().m_visual = Shape(flying, "visual", spear);
            scene.m_prefabs.Add(flying);
            Attack throwing = Shot(flying, 15f, 0f, 25f);
            throwing.m_consumeItem = true;
            // Like the game's items, the spear on the ground is a rigidbody (a glancing throw sends it sliding on).
            GameObject bronze = Weapon(db, scene, "SpearBronze", "$item_spear_bronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Spears,
                new HitData.DamageTypes { m_pierce = 35f }, Melee(10f, 2f, 1f, 30f), throwing);
            bronze.AddComponent<Rigidbody>().mass = 2f;
            bronze.GetComponentInChildren<MeshFilter>(true).sharedMesh = spear;
            // Fire arrows: the return table gives wood arrows back for them.
            ModelAmmo(db, scene, "ArrowFire", "$item_arrow_fire", "$ammo_arrows", Skills.SkillType.Bows, 22f, "bow_projectile_fire",
                Box("arrow_fire_mesh", new Vector3(0.02f, 0.02f, 0.8f), new Vector3(0f, 0f, 0.4f)));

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

            // A ghost: no ragdoll either; its body is a glowing mound.
            GameObject ghost = Creature<Character>("Ghost", "$enemy_ghost", 60f, Character.Faction.Undead, 0.4f, 1.6f);
            var haze = new GameObject("Visual");
            haze.transform.SetParent(ghost.transform, false);
            Shape(haze, "ghost_body", Box("ghost_mesh", new Vector3(0.6f, 1.4f, 0.4f), Vector3.up * 0.9f));
            scene.m_prefabs.Add(ghost);

            // A skeleton: no ragdoll; its model is a skinned body over a rig its animator's human avatar names.
            GameObject skeleton = Creature<Humanoid>("Skeleton", "$enemy_skeleton", 40f, Character.Faction.Undead, 0.4f, 1.8f);
            HumanRig(skeleton);
            scene.m_prefabs.Add(skeleton);
        }

        /// <summary>
        /// A biped's model as the game's creatures have it: an animator whose human avatar maps the human bones
        /// (Hips, Spine, Chest, Head, upper and lower arms and legs, hands, feet) to the rig's own bone names, and
        /// one skinned mesh with a box along each bone, weighted wholly to it.
        /// </summary>
        private static void HumanRig(GameObject creature)
        {
            var model = new GameObject("Visual");
            model.transform.SetParent(creature.transform, false);
            // rig bone, human bone, parent (index), position standing, box size
            var rig = new (string bone, string human, int parent, Vector3 at, Vector3 size)[]
            {
                ("Pelvis", "Hips", -1, new Vector3(0f, 0.95f, 0f), new Vector3(0.34f, 0.2f, 0.2f)),
                ("Spine1", "Spine", 0, new Vector3(0f, 1.1f, 0f), new Vector3(0.3f, 0.2f, 0.18f)),
                ("Spine2", "Chest", 1, new Vector3(0f, 1.3f, 0f), new Vector3(0.4f, 0.3f, 0.22f)),
                ("Skull", "Head", 2, new Vector3(0f, 1.6f, 0f), new Vector3(0.22f, 0.26f, 0.24f)),
                ("L_Arm", "LeftUpperArm", 2, new Vector3(-0.22f, 1.45f, 0f), new Vector3(0.25f, 0.09f, 0.09f)),
                ("L_Elbow", "LeftLowerArm", 4, new Vector3(-0.47f, 1.45f, 0f), new Vector3(0.25f, 0.08f, 0.08f)),
                ("L_Hand", "LeftHand", 5, new Vector3(-0.72f, 1.45f, 0f), new Vector3(0.1f, 0.04f, 0.08f)),
                ("R_Arm", "RightUpperArm", 2, new Vector3(0.22f, 1.45f, 0f), new Vector3(0.25f, 0.09f, 0.09f)),
                ("R_Elbow", "RightLowerArm", 7, new Vector3(0.47f, 1.45f, 0f), new Vector3(0.25f, 0.08f, 0.08f)),
                ("R_Hand", "RightHand", 8, new Vector3(0.72f, 1.45f, 0f), new Vector3(0.1f, 0.04f, 0.08f)),
                ("L_Thigh", "LeftUpperLeg", 0, new Vector3(-0.1f, 0.9f, 0f), new Vector3(0.11f, 0.4f, 0.11f)),
                ("L_Knee", "LeftLowerLeg", 10, new Vector3(-0.1f, 0.5f, 0f), new Vector3(0.09f, 0.42f, 0.09f)),
                ("L_Foot", "LeftFoot", 11, new Vector3(-0.1f, 0.08f, 0f), new Vector3(0.1f, 0.06f, 0.2f)),
                ("R_Thigh", "RightUpperLeg", 0, new Vector3(0.1f, 0.9f, 0f), new Vector3(0.11f, 0.4f, 0.11f)),
                ("R_Knee", "RightLowerLeg", 13, new Vector3(0.1f, 0.5f, 0f), new Vector3(0.09f, 0.42f, 0.09f)),
                ("R_Foot", "RightFoot", 14, new Vector3(0.1f, 0.08f, 0f), new Vector3(0.1f, 0.06f, 0.2f)),
            };
            var bones = new Transform[rig.Length];
            var human = new HumanBone[rig.Length];
            var centres = new Vector3[rig.Length];
            for (int b = 0; b < rig.Length; b++)
            {
                bones[b] = new GameObject(rig[b].bone).transform;
                bones[b].SetParent(rig[b].parent < 0 ? model.transform : bones[rig[b].parent], false);
                bones[b].position = creature.transform.position + rig[b].at;
                human[b] = new HumanBone { humanName = rig[b].human, boneName = rig[b].bone };
                // The box runs from the bone halfway to its first child (or sits on a bone with none).
                int child = System.Array.FindIndex(rig, r => r.parent == b);
                centres[b] = model.transform.InverseTransformPoint(creature.transform.position + (child < 0 ? rig[b].at : (rig[b].at + rig[child].at) / 2f));
            }
            BoxSkin(model.transform, bones, centres, rig.Select(r => r.size).ToArray(), false, "skeleton");
            creature.GetComponent<VisEquipment>().m_leftHand = bones[6];
            creature.GetComponent<VisEquipment>().m_rightHand = bones[9];
            model.AddComponent<Animator>().avatar = new Avatar { name = "SkeletonAvatar", humanDescription = new HumanDescription { human = human } };
        }
    }
}
