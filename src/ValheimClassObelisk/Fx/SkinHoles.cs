// Hands an overlay clone its source's cut-out (alpha texture and cutoff) and per-renderer settings.
using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    internal static class SkinHoles
    {
        private const string MainTex = "_MainTex";
        private const string MainTexSt = "_MainTex_ST";
        private const string Cutoff = "_Cutoff";

        /// <summary>
        /// The clone keeps its own materials (they may be shared by many clones), so the source's
        /// holes go in the clone's property block: whatever block the source carries, plus the
        /// texture and cutoff of the source's first cut-out material. A source without either
        /// leaves the clone as it is.
        /// </summary>
        public static void Tell(Renderer clone, Renderer source)
        {
            if (clone == null || source == null) return;
            var block = new MaterialPropertyBlock();
            bool any = false;
            if (source.HasPropertyBlock())
            {
                source.GetPropertyBlock(block);
                any = true;
            }
            foreach (Material material in source.sharedMaterials)
            {
                // A cutoff of 0.01 or less cuts nothing away.
                if (material == null || !material.HasProperty(Cutoff) || !material.HasProperty(MainTex)) continue;
                float cutoff = material.GetFloat(Cutoff);
                Texture texture = material.GetTexture(MainTex);
                if (texture == null || cutoff <= 0.01f) continue;
                Vector2 scale = material.GetTextureScale(MainTex);
                Vector2 offset = material.GetTextureOffset(MainTex);
                block.SetTexture(MainTex, texture);
                block.SetVector(MainTexSt, new Vector4(scale.x, scale.y, offset.x, offset.y));
                block.SetFloat(Cutoff, cutoff);
                any = true;
                break;
            }
            if (any) clone.SetPropertyBlock(block);
        }
    }
}
