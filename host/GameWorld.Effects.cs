// The example host's prefabs for the effects: the game's status effects of each element with their
// looks and sounds, a creature with a skinned body and named bones ("Greydwarf"), arrows and bolts
// with a model, and the ice-shard staff with its projectile and launch effects.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace ClassObeliskHost
{
    public static partial class GameWorld
    {
        static partial void AddEffectsPrefabs(ObjectDB db, ZNetScene scene)
        {
            // The game runs as a client with a graphics device (nothing is drawn here).
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;

            // The game's status effects: each start effect is a look and a sound.
            db.m_StatusEffects.Add(Status<SE_Burning>("Burning", 5f, "vfx_Burning", "sfx_Burning"));
            db.m_StatusEffects.Add(Status<SE_Burning>("Spirit", 5f, "vfx_Spirit", "sfx_Spirit"));
            SE_Poison poison = Status<SE_Poison>("Poison", 5f, "vfx_Poison", "sfx_Poison");
            poison.m_baseTTL = 5f; // a poison lasts five seconds, however much of it there is
            poison.m_TTLPerDamage = 0f;
            db.m_StatusEffects.Add(poison);
            db.m_StatusEffects.Add(Status<SE_Frost>("Frost", 0f, "vfx_Frost", "sfx_Frost"));
            db.m_StatusEffects.Add(Status<SE_Stats>("Lightning", 3f, "vfx_Lightning", "sfx_Lightning"));

            // A creature with a skinned body over named bones.
            GameObject greydwarf = Creature<Humanoid>("Greydwarf", "$enemy_greydwarf", 1000f, Character.Faction.ForestMonsters, 0.4f, 1.6f);
            SkinnedBody(greydwarf);
            // Its hits burst in red blood drops.
            GameObject blood = Prefab("vfx_greydwarf_hit");
            ParticleSystem.MainModule drops = blood.AddComponent<ParticleSystem>().main;
            drops.startColor = new ParticleSystem.MinMaxGradient(new Color(0.6f, 0.05f, 0.03f));
            blood.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Standard")) { name = "blood_drop" };
            greydwarf.GetComponent<Character>().m_hitEffects = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = blood } } };
            scene.m_prefabs.Add(greydwarf);

            // Arrows and bolts whose item and projectile share one model, tip along +Z.
            Mesh arrow = Box("arrow_flint_mesh", new Vector3(0.02f, 0.02f, 0.8f), new Vector3(0f, 0f, 0.4f));
            ModelAmmo(db, scene, "ArrowFlint", "$item_arrow_flint", "$ammo_arrows", Skills.SkillType.Bows, 26f, "arrow_flint_projectile", arrow);
            Mesh bolt = Box("bolt_iron_mesh", new Vector3(0.025f, 0.025f, 0.5f), new Vector3(0f, 0f, 0.25f));
            ModelAmmo(db, scene, "BoltIron", "$item_bolt_iron", "$ammo_bolts", Skills.SkillType.Crossbows, 42f, "bolt_iron_projectile", bolt);

            // The ice-shard staff: its projectile has a model and a hit look, its attack a look and a sound at launch.
            scene.m_prefabs.Add(Sound("sfx_ice_hit"));
            GameObject shard = Projectile("staff_iceshard_projectile", 0.2f);
            Shape(shard, "shard_model", Box("iceshard_mesh", new Vector3(0.1f, 0.1f, 0.6f), Vector3.zero));
            shard.GetComponent<global::Projectile>().m_hitEffects = Effects("vfx_iceshard_hit", "sfx_iceshard_hit");
            scene.m_prefabs.Add(shard);
            Attack cast = Shot(shard, 5f, 12f, 40f);
            cast.m_startEffect = Effects("vfx_staff_charge", "sfx_staff_charge");
            cast.m_triggerEffect = Effects("vfx_staff_trigger", "sfx_staff_trigger");
            cast.m_trailStartEffect = Effects("vfx_staff_trail", null);
            cast.m_burstEffect = Effects("vfx_iceshard_launch", "sfx_iceshard_launch");
            Weapon(db, scene, "StaffIceShards", "$item_staff_iceshards", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic,
                new HitData.DamageTypes { m_pierce = 20f, m_frost = 40f }, cast, null);
        }

        private static T Status<T>(string name, float ttl, string look, string sound) where T : StatusEffect
        {
            T se = ScriptableObject.CreateInstance<T>();
            se.name = name;
            se.m_name = "$se_" + name.ToLowerInvariant();
            se.m_ttl = ttl;
            se.m_startEffects = Effects(look, sound);
            return se;
        }

        /// <summary>An effect list of a look (a particle system) and a sound, either may be left out.</summary>
        private static EffectList Effects(string look, string sound)
        {
            var list = new List<EffectList.EffectData>();
            if (look != null)
            {
                GameObject vfx = Prefab(look);
                vfx.AddComponent<ParticleSystem>();
                list.Add(new EffectList.EffectData { m_prefab = vfx, m_attach = true });
            }
            if (sound != null) list.Add(new EffectList.EffectData { m_prefab = Sound(sound), m_attach = true });
            return new EffectList { m_effectPrefabs = list.ToArray() };
        }

        private static GameObject Sound(string name)
        {
            GameObject sfx = Prefab(name);
            sfx.AddComponent<ZSFX>();
            return sfx;
        }

        private static void ModelAmmo(ObjectDB db, ZNetScene scene, string prefab, string name, string ammoType, Skills.SkillType skill, float pierce,
            string projectileName, Mesh model)
        {
            GameObject projectile = Projectile(projectileName, 0.1f);
            projectile.GetComponent<global::Projectile>().m_visual = Shape(projectile, "visual", model);
            scene.m_prefabs.Add(projectile);
            Ammo(db, scene, prefab, name, ammoType, skill, pierce, projectile);
            Shape(db.GetItemPrefab(prefab) ?? db.m_items[db.m_items.Count - 1], "model", model);
        }

        private static GameObject Shape(GameObject parent, string name, Mesh mesh)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece")) { name = name };
            return go;
        }

        /// <summary>A box of the given size around the centre: 24 corners (4 a face), normals and uvs; with <paramref name="to"/>, added to its boxes.</summary>
        private static Mesh Box(string name, Vector3 size, Vector3 centre, Mesh to = null)
        {
            var vertices = new List<Vector3>(to?.vertices ?? new Vector3[0]);
            var normals = new List<Vector3>(to?.normals ?? new Vector3[0]);
            var uvs = new List<Vector2>(to?.uv ?? new Vector2[0]);
            var triangles = new List<int>(to?.GetTriangles(0) ?? new int[0]);
            Vector3 half = size / 2f;
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            for (int a = 0; a < 3; a++)
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    Vector3 n = axes[a] * sign, u = axes[(a + 1) % 3], v = axes[(a + 2) % 3];
                    int first = vertices.Count;
                    for (int c = 0; c < 4; c++)
                    {
                        float cu = (c & 1) == 0 ? -1f : 1f, cv = (c & 2) == 0 ? -1f : 1f;
                        vertices.Add(centre + Vector3.Scale(n + u * cu + v * cv, half));
                        normals.Add(n);
                        uvs.Add(new Vector2((cu + 1f) / 2f, (cv + 1f) / 2f));
                    }
                    triangles.AddRange(sign > 0 ? new[] { first, first + 1, first + 3, first, first + 3, first + 2 }
                                                : new[] { first, first + 3, first + 1, first, first + 2, first + 3 });
                }
            var mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// A skinned body: bones Hips, Spine, Head, and on each side an arm (Arm, ForeArm, Hand: what the
        /// creature holds hangs from it) and a leg (Leg, LowerLeg, Foot); and one mesh with a box around each
        /// bone, weighted wholly to it.
        /// </summary>
        private static void SkinnedBody(GameObject creature)
        {
            var model = new GameObject("Visual");
            model.transform.SetParent(creature.transform, false);
            Transform Bone(string name, Transform parent, Vector3 at)
            {
                var bone = new GameObject(name).transform;
                bone.SetParent(parent, false);
                bone.position = creature.transform.position + at;
                return bone;
            }
            Transform hips = Bone("Hips", model.transform, new Vector3(0f, 0.8f, 0f));
            Transform spine = Bone("Spine", hips, new Vector3(0f, 1.05f, 0f));
            var bones = new List<Transform> { hips, spine, Bone("Head", spine, new Vector3(0f, 1.45f, 0f)) };
            var sizes = new List<Vector3> { new Vector3(0.4f, 0.3f, 0.25f), new Vector3(0.45f, 0.4f, 0.28f), new Vector3(0.25f, 0.3f, 0.25f) };
            VisEquipment equipment = creature.GetComponent<VisEquipment>();
            foreach (float x in new[] { -1f, 1f })
            {
                string side = x < 0f ? "Left" : "Right";
                Transform arm = Bone(side + "Arm", spine, new Vector3(0.3f * x, 1.3f, 0f)), foreArm = Bone(side + "ForeArm", arm, new Vector3(0.3f * x, 1.05f, 0f));
                Transform leg = Bone(side + "Leg", hips, new Vector3(0.12f * x, 0.6f, 0f)), lowerLeg = Bone(side + "LowerLeg", leg, new Vector3(0.12f * x, 0.22f, 0f));
                Transform hand = Bone(side + "Hand", foreArm, new Vector3(0.3f * x, 0.88f, 0f));
                if (x < 0f) equipment.m_leftHand = hand; else equipment.m_rightHand = hand;
                bones.AddRange(new[] { arm, foreArm, hand, leg, lowerLeg, Bone(side + "Foot", lowerLeg, new Vector3(0.12f * x, 0.03f, 0.05f)) });
                sizes.AddRange(new[] { new Vector3(0.12f, 0.25f, 0.12f), new Vector3(0.11f, 0.25f, 0.11f), new Vector3(0.1f, 0.1f, 0.06f),
                                       new Vector3(0.15f, 0.4f, 0.15f), new Vector3(0.13f, 0.36f, 0.13f), new Vector3(0.12f, 0.06f, 0.2f) });
            }
            BoxSkin(model.transform, bones.ToArray(), bones.Select(b => model.transform.InverseTransformPoint(b.position)).ToArray(), sizes.ToArray(), true, "greydwarf");
        }

        /// <summary>
        /// The model's skinned mesh ("body", mesh NAME_body, material NAME): a box of each size around each centre (in the
        /// model's space), weighted wholly to its bone, the first bone the root; with <paramref name="surface"/>, the boxes'
        /// normals and uvs too.
        /// </summary>
        private static void BoxSkin(Transform model, Transform[] bones, Vector3[] centres, Vector3[] sizes, bool surface, string name)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            var weights = new List<BoneWeight>();
            var bind = new Matrix4x4[bones.Length];
            for (int b = 0; b < bones.Length; b++)
            {
                Mesh part = Box("part", sizes[b], centres[b]);
                int first = vertices.Count;
                vertices.AddRange(part.vertices);
                if (surface) normals.AddRange(part.normals);
                if (surface) uvs.AddRange(part.uv);
                foreach (int t in part.GetTriangles(0)) triangles.Add(first + t);
                for (int i = 0; i < part.vertexCount; i++) weights.Add(new BoneWeight { boneIndex0 = b, weight0 = 1f });
                bind[b] = bones[b].worldToLocalMatrix * model.localToWorldMatrix;
            }
            var mesh = new Mesh { name = name + "_body" };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.boneWeights = weights.ToArray();
            mesh.bindposes = bind;
            mesh.RecalculateBounds();
            var skin = new GameObject("body").AddComponent<SkinnedMeshRenderer>();
            skin.transform.SetParent(model, false);
            skin.sharedMesh = mesh;
            skin.bones = bones;
            skin.rootBone = bones[0];
            skin.sharedMaterial = new Material(Shader.Find("Custom/Creature")) { name = name };
        }
    }
}
