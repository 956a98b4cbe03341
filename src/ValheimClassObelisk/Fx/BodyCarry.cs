/*
 * Maps parts of a living creature onto a copy of its body. Bones are matched by transform name,
 * and renderers by concrete type and shared mesh. The constructor takes one snapshot of the copy's
 * transforms and renderers, so children added later are never looked up. Move combines Bone and
 * Mesh to re-seat an anchor, and Mesh caches each answer per creature renderer.
 */
using UnityEngine;
using ValheimClassObelisk.Marks;

namespace ValheimClassObelisk.Fx
{
    internal sealed class BodyCarry
    {
        public BodyCarry(Transform body)
        {
            Root = body;
            // The true argument includes inactive children, and the array also holds Root itself.
            _all = body.GetComponentsInChildren<Transform>(true);
            foreach (Transform t in _all)
            {
                // When names repeat, the first transform found keeps the name, and Bone never
                // returns the later ones.
                if (!_bones.ContainsKey(t.name)) { _bones[t.name] = t; }
            }
            _renderers = body.GetComponentsInChildren<Renderer>(true);
        }

        public Transform Root { get; private set; }

        public Transform Bone(Transform creatureBone)
        {
            Transform t;
            // Null when the creature bone is null or when no part of the copy has its name.
            return creatureBone != null && _bones.TryGetValue(creatureBone.name, out t) ? t : null;
        }

        /// <summary>
        /// The part with a rigidbody nearest a point in world space.
        /// </summary>
        public Transform Nearest(Vector3 point)
        {
            // The rigidbody list is built once, on the first call. Parts destroyed later are
            // skipped by the null check below, and no new parts are ever added.
            if (_moving == null)
            {
                _moving = new System.Collections.Generic.List<Transform>();
                foreach (Transform t in _all)
                {
                    if (t != null && t.GetComponent<Rigidbody>() != null) { _moving.Add(t); }
                }
            }
            Transform best = null;
            float bestGap = float.MaxValue;
            foreach (Transform t in _moving)
            {
                if (t == null) { continue; }
                float gap = (t.position - point).sqrMagnitude;
                // Squared distance picks the same winner as plain distance. The result is null
                // when the copy has no rigidbody parts.
                if (gap < bestGap) { bestGap = gap; best = t; }
            }
            return best;
        }

        /// <summary>
        /// The part of this copy that the creature's part is a copy of, matched by
        /// its mesh. Null when none matches.
        /// </summary>
        public Renderer Mesh(Renderer creatureMesh)
        {
            if (creatureMesh == null) { return null; }
            Renderer hit;
            if (_meshes.TryGetValue(creatureMesh, out hit)) { return hit; }
            Mesh model = ModelOf(creatureMesh);
            if (model != null)
            {
                foreach (Renderer mine in _renderers)
                {
                    // The type must match exactly, so a SkinnedMeshRenderer never maps to a
                    // MeshRenderer that shares its mesh.
                    if (mine == null || mine.GetType() != creatureMesh.GetType()) { continue; }
                    // Skips renderers on transforms whose names carry the ClassFx_ prefix, which
                    // the soot and shell holders also use.
                    if (IsOurs(mine.transform)) { continue; }
                    if (ModelOf(mine) == model) { hit = mine; break; }
                }
            }
            // Misses are cached as null too, so a renderer that found no match is never searched
            // again.
            _meshes[creatureMesh] = hit;
            return hit;
        }

        /// <summary>Re-seat an anchor here, or drop it when its part is gone.</summary>
        public bool Move(ref BodyAnchors.Anchor anchor)
        {
            Transform bone = Bone(anchor.Bone);
            // On either failure the anchor is left exactly as it was.
            if (bone == null) { return false; }
            if (anchor.Source != null)
            {
                Renderer mesh = Mesh(anchor.Source);
                if (mesh == null) { return false; }
                anchor.Source = mesh;
            }
            anchor.Bone = bone;
            return true;
        }

        private static Mesh ModelOf(Renderer renderer)
        {
            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
            if (skinned != null) { return skinned.sharedMesh; }
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
        }

        private static bool IsOurs(Transform t)
        {
            return t.name.StartsWith("ClassFx_", System.StringComparison.Ordinal);
        }

        private readonly System.Collections.Generic.Dictionary<string, Transform> _bones =
            new System.Collections.Generic.Dictionary<string, Transform>();
        private readonly System.Collections.Generic.Dictionary<Renderer, Renderer> _meshes =
            new System.Collections.Generic.Dictionary<Renderer, Renderer>();
        private readonly Renderer[] _renderers;
        private readonly Transform[] _all;
        private System.Collections.Generic.List<Transform> _moving;
    }
}
