// The example host's build prefabs: a stone wall piece, the sparkle effect and the fairy-light
// garland that the obelisk's look borrows from.
using UnityEngine;

namespace ClassObeliskHost
{
    public static partial class GameWorld
    {
        /// <summary>
        /// Adds three prefabs, all only to the scene's prefab list; ObjectDB's item list gets none
        /// of them.
        /// </summary>
        static partial void AddBuildPrefabs(ObjectDB db, ZNetScene scene)
        {
            GameObject wall = Prefab("stone_wall_2x1");
            wall.AddComponent<ZNetView>();
            wall.AddComponent<Piece>().m_name = "$piece_stonewall2x1";
            wall.AddComponent<WearNTear>();
            // The wall's material uses the game's piece shader with a 2×2 texture, a white colour
            // and a black emission colour.
            var stone = new Material(Shader.Find("Custom/Piece")) { name = "stonewall", mainTexture = new Texture2D(2, 2) };
            stone.SetColor("_Color", Color.white);
            stone.SetColor("_EmissionColor", Color.black);
            wall.AddComponent<MeshRenderer>().sharedMaterial = stone;
            scene.m_prefabs.Add(wall);

            GameObject sparkles = Prefab("fx_ItemSparkles");
            sparkles.AddComponent<ParticleSystem>();
            scene.m_prefabs.Add(sparkles);

            GameObject garland = Prefab("piece_FairylightGarland");
            garland.AddComponent<ZNetView>();
            garland.AddComponent<Piece>().m_name = "$piece_fairylightgarland";
            // The garland's particle system sits on a child named "Particle System" rather than on
            // the root, unlike the sparkle prefab above.
            var particles = new GameObject("Particle System");
            particles.transform.SetParent(garland.transform, false);
            particles.AddComponent<ParticleSystem>();
            scene.m_prefabs.Add(garland);
        }
    }
}
