// The example host's prefabs for wounds, blows, pushes and blood: a bear with a skinned body that
// bleeds red (its hit spouts blood drops and splats blood on the ground), with a claw and a ragdoll
// of two heavy parts,
// and the player's body (a rigidbody and capsule, as the game's player prefab has) and its own
// bleeding hit.
using UnityEngine;

namespace ClassObeliskHost
{
    public static partial class GameWorld
    {
        static partial void AddWoundsPrefabs(ObjectDB db, ZNetScene scene)
        {
            GameObject bear = Creature<Humanoid>("Bear", "$enemy_bear", 1000f, Character.Faction.ForestMonsters, 0.8f, 1.4f);
            bear.layer = LayerMask.NameToLayer("character"); // as the game's creatures: no ground for blood
            SkinnedBody(bear);
            Character character = bear.GetComponent<Character>();
            character.m_hitEffects = BloodHit("vfx_bear_hit");
            _playerBlood = BloodHit("vfx_player_hit");
            bear.GetComponent<Humanoid>().m_defaultItems = new[]
            {
                Weapon(db, scene, "bear_claw", "$item_bear_claw", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Unarmed,
                    new HitData.DamageTypes { m_slash = 2f }, Melee(0f, 2f), null)
            };
            // Its ragdoll: a trunk and a head, about a tonne of body.
            GameObject body = Prefab("Bear_ragdoll");
            body.AddComponent<ZNetView>();
            foreach ((string name, Vector3 size, Vector3 at) in new[]
                     {
                         ("trunk", new Vector3(0.9f, 0.6f, 1.6f), new Vector3(0f, 0.3f, 0f)),
                         ("head", new Vector3(0.5f, 0.5f, 0.5f), new Vector3(0f, 0.45f, 1.05f))
                     })
            {
                GameObject part = Shape(body, name, Box("bear_" + name, size, Vector3.zero));
                part.transform.localPosition = at;
                part.AddComponent<Rigidbody>().mass = 50f;
                part.AddComponent<BoxCollider>().size = size;
            }
            body.AddComponent<Ragdoll>();
            character.m_deathEffects = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = body } } };
            scene.m_prefabs.Add(body);
            scene.m_prefabs.Add(bear);
        }

        /// <summary>A blood hit: a burst of red drops, and the splats it throws on the ground (eight, 0.3 to 0.9 m), gone after 5 s.</summary>
        private static EffectList BloodHit(string name)
        {
            var red = new Color(0.55f, 0.04f, 0.03f);
            GameObject hit = Prefab(name);
            hit.AddComponent<ZNetView>().m_persistent = false;
            hit.AddComponent<TimedDestruction>().m_timeout = 5f;
            var drops = new GameObject("blood_drops");
            drops.transform.SetParent(hit.transform, false);
            ParticleSystem.MainModule burst = drops.AddComponent<ParticleSystem>().main;
            burst.startColor = new ParticleSystem.MinMaxGradient(red);
            drops.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Standard")) { name = "blood_drop" };
            var splats = new GameObject("blob_splat");
            splats.transform.SetParent(hit.transform, false);
            ParticleSystem system = splats.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = system.main;
            main.startColor = new ParticleSystem.MinMaxGradient(red);
            main.startSize = new ParticleSystem.MinMaxCurve(0.3f, 0.9f);
            main.startLifetime = 1f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            system.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 8) });
            return new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = hit } } };
        }

        static partial void AddPlayerBody(GameObject player)
        {
            player.layer = LayerMask.NameToLayer("character");
            player.AddComponent<Rigidbody>();
            CapsuleCollider capsule = player.AddComponent<CapsuleCollider>();
            capsule.radius = 0.5f;
            capsule.height = 1.8f;
            capsule.center = Vector3.up * 0.9f;
        }

        private static EffectList _playerBlood;

        static partial void AddPlayerHitEffects(Player player)
        {
            player.m_hitEffects = _playerBlood;
        }
    }
}
