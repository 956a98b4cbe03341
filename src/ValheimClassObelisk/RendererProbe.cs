/*
 * Lists every renderer under the local player, inactive ones included, for inspection. The list
 * can be filtered by a case-insensitive substring of the renderer name. Each line shows whether
 * the renderer is enabled, its mesh and submesh count, and each shared material with its shader
 * and main texture. It returns "no player" or "no match" instead when there is nothing to list.
 */
using System;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimClassObelisk
{
    internal static class RendererProbe
    {
        public static string Held(string contains)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return "no player";
            }

            StringBuilder sb = new StringBuilder();
            // Passing true also picks up renderers on inactive child objects.
            foreach (Renderer r in player.GetComponentsInChildren<Renderer>(true))
            {
                // A null or empty filter lets every renderer through.
                if (!string.IsNullOrEmpty(contains) &&
                    r.name.IndexOf(contains, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                // Skinned renderers hold their own mesh; any other renderer takes it from a
                // MeshFilter on the same object.
                Mesh mesh = skinned != null ? skinned.sharedMesh : (mf != null ? mf.sharedMesh : null);
                sb.Append(r.name)
                  .Append(" enabled=").Append(r.enabled)
                  .Append(" mesh=").Append(mesh != null ? mesh.name + " subMeshes=" + mesh.subMeshCount : "none")
                  .Append(" mats=[");
                foreach (Material m in r.sharedMaterials)
                {
                    sb.Append(m == null ? "null" : m.name + "/" + (m.shader != null ? m.shader.name : "?") + "/tex=" + (m.mainTexture != null ? m.mainTexture.name : "none"))
                       .Append("; ");
                }
                sb.Append("]\n");
            }
            // An empty builder means no renderer passed the filter.
            return sb.Length > 0 ? sb.ToString() : "no match";
        }
    }
}
