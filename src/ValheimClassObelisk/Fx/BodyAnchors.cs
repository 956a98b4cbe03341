using System;
using System.Collections.Generic;
using System.Diagnostics;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    /// <summary>
    /// Points on a character's body surface for effects to draw from, so effects follow the
    /// body and its animation instead of smoking at the feet.
    ///
    /// An anchor is {limb, offset from it, direction out of the surface} in the limb's own
    /// frame, so it moves with the bone it was recorded on rather than staying at the world
    /// point it was sampled at.
    /// </summary>
    internal sealed class BodyAnchors : MonoBehaviour
    {
        internal struct Anchor
        {
            public Transform Bone;   // the limb it is riding; the root when no limb fits
            public Vector3 Local;    // the point, in that limb's space
            public Vector3 Normal;   // outward from that surface, in the same space
            // Where it sits on the mesh's texture.
            public Vector2 Uv;
            // The angle of the limb's direction in the texture's axes, in radians.
            public float UvAlong;
            // The share of the texture's neighbourhood around the point that is not cut out.
            public float Solid;
            public float Mirror; // 1 where the mesh's tangent space is mirrored, else 0
            /// <summary>
            /// The limb's direction, in the bone's space.
            /// </summary>
            public Vector3 Along;
            /// <summary>
            /// Girth is the distance from the limb's axis. Reach is the fraction along the limb: 0
            /// at the bone, 1 at its child, outside that past the ends.
            /// </summary>
            public float Girth, Reach;
            public Renderer Source; // the mesh the sample came off
            public Vector2 MetresPerUv; // on the face in each direction
            // How far the ray carried through the mesh behind the first crossing, in metres.
            public float Through;
        }

        struct Candidate
        {
            public Transform Bone;
            public Vector3 World;
            public Vector3 Normal;
            public Vector2 Uv;
            public float Solid;
            public bool Mirror;
            public Renderer Source;
            /// <summary>
            /// World change per unit of U and of V at the vertex; zero when unknown.
            /// </summary>
            public Vector3 AlongU, AlongV;
        }

        /// <summary>
        /// Where this body has recently been struck, with what it resolved to, so the same
        /// blow asked for again does not run a second raycast.
        /// </summary>
        struct Struck
        {
            public Vector3 Point;
            public float Time;
            public bool Found;
            public Anchor Hit;
        }

        const int MaxCandidates = 400;
        const int MaxAnchors = 160;
        const int MaxRenderers = 4;
        const int MinCandidates = 8;
        const int CapsulePoints = 160;

        const float MinUvReach = 1e-5f;
        const float MostlyHoles = 1.5f;  // a part this many times more hole than skin comes out whole rather than flayed

        // A girth this far above its bone's median is a stray, not a surface.
        const float OutlierGirth = 1.8f;
        const int MinBonePoints = 5;

        const float MinTriangle = 1e-12f;
        const int BoundsStride = 8;
        const float LimbWeight = 0.5f;      // how much a point far from the chest counts in the spread
        const int MaxStrikesPerFrame = 4;
        const int StrikesKept = 12;         // how many earlier blows are remembered
        const float StrikeKeptSeconds = 5f;
        const float StrikeBack = 0.5f;      // how far before the body the ray starts
        const float StrikeNear = 0.3f;      // close enough to a ray to count as on it
        const float OtherMeshPenalty = 4f;  // weight against anchors on a mesh other than the one struck
        const float EdgeSlack = 0.0001f;    // counts who may share an edge of a triangle
        const float BoxSlack = 0.6f;        // past the renderer's box, so a ray does not stop at a shoulder

        // A player's anchors are checked against its meshes this often, and rebuilt only
        // when those changed.
        const float PlayerRebuildSeconds = 60f;

        /// <summary>
        /// Counts points dropped by the build in progress; reset when a build starts and copied to
        /// Strays when it ends.
        /// </summary>
        static int _strays;
        static int _strikesThisFrame;
        public Anchor[] All { get; private set; }
        public bool HasUv { get; private set; }
        public string Source { get; private set; }
        public float BuildMilliseconds { get; private set; }
        public int Strays { get; private set; }
        public float StrikeMilliseconds { get; private set; }

        Character _owner;
        Transform _root;           // the character's transform, or a bare rig's root
        float _built;

        readonly List<Struck> _struck = new List<Struck>();
        readonly List<int> _builtOn = new List<int>();

        public static BodyAnchors Of(Character character, bool now = false)
        {
            if (character == null) return null;
            var anchors = character.GetComponent<BodyAnchors>();
            if (anchors == null)
            {
                anchors = character.gameObject.AddComponent<BodyAnchors>();
                anchors._owner = character;
                anchors._root = character.transform;
            }

            var stale = anchors.All == null;
            // A player's body changes shape when its equipment changes the meshes it wears.
            // Recheck now and then, and rebuild only when they changed.
            if (!stale && character.IsPlayer() && Time.time - anchors._built > PlayerRebuildSeconds)
            {
                // Unchanged meshes only restart the timer, so the recheck costs a comparison, not
                // a build.
                if (anchors.SameMeshes()) anchors._built = Time.time;
                else stale = true;
            }
            // At most one build per frame across all bodies. A body with no anchors yet may still
            // build in the same frame when asked with now. A stale body whose turn did not come
            // keeps answering with its old anchors.
            if (stale && (_buildFrame != Time.frameCount || (now && anchors.All == null)))
            {
                _buildFrame = Time.frameCount;

                anchors.Build();
            }
            // Null until a first build has happened.
            return anchors.All == null ? null : anchors;
        }

        // At most one build per frame, unless one is needed now.
        static int _buildFrame = -1;
        static int _strikeFrame = -1;

        /// <summary>
        /// Anchors for a figure with no character in it, sized by its own renderers.
        /// </summary>
        public static BodyAnchors OfBody(Transform root, float scale)
        {
            if (root == null) return null;
            var anchors = root.GetComponent<BodyAnchors>();
            if (anchors == null)
            {
                anchors = root.gameObject.AddComponent<BodyAnchors>();
                anchors._root = root;
            }
            // Scale is held between 0.6 and 2.5.
            anchors._bodyScale = Mathf.Clamp(scale, BoxSlack, 2.5f);
            if (anchors.All == null)
            {
                _buildFrame = Time.frameCount;

                anchors.Build();
            }
            return anchors.All == null ? null : anchors;
        }

        float _bodyScale = 1f;

        /// <summary>
        /// Finds a strike; true when the returned hit is to be trusted.
        /// </summary>
        public bool Find(Vector3 point, Vector3 direction, out Anchor hit)
        {
            hit = default;
            // A near-zero direction cannot be normalised into a usable ray.
            if (direction.sqrMagnitude <= 1e-8f) return false;
            return StrikeAt(point, direction.normalized, out hit);
        }

        Body Size()
        {
            if (_owner != null || _root == null) return Body.Of(_owner);

            // A bare rig has no character to measure: the figure's own renderers stand in,
            // the ones the game rigs and not our own pieces.
            var found = false;
            // With no qualifying renderer, the body is a one-metre cube at the root.
            var bounds = new Bounds(_root.position, Vector3.one);
            foreach (var draw in _root.GetComponentsInChildren<Renderer>(false))
            {
                if (!(draw is SkinnedMeshRenderer) && !(draw is MeshRenderer)) continue;
                if (Ours(draw.transform)) continue;

                var seen = ValheimClassObelisk.Marks.LimpRig.SeenBounds(draw);
                if (!found) { bounds = seen; found = true; }
                else bounds.Encapsulate(seen);
            }
            // Radius is the larger horizontal half-extent, kept within 0.2 to 3 m; height is kept
            // within 0.4 to 8 m.
            return new Body
            {
                Centre = bounds.center,
                Radius = Mathf.Clamp(Mathf.Max(bounds.extents.x, bounds.extents.z), 0.2f, 3f),
                Height = Mathf.Clamp(bounds.size.y, 0.4f, 8f),
                Scale = _bodyScale
            };
        }

        // The anchor's point in the world, where its bone is now.
        public static Vector3 Point(Anchor anchor)
        {
            return anchor.Bone != null ? anchor.Bone.TransformPoint(anchor.Local) : Vector3.zero;
        }

        // The anchor's outward direction in the world.
        public static Vector3 Outward(Anchor anchor)
        {
            return anchor.Bone != null ? anchor.Bone.TransformDirection(anchor.Normal) : Vector3.up;
        }

        /// <summary>
        /// One line saying how a character's anchors were built and at what cost.
        /// </summary>
        public static string Describe(Character character)
        {
            var anchors = Of(character);
            if (anchors == null) return "not built yet";

            // Of may itself start a build here.
            return anchors.Source + " x" + anchors.All.Length
                 + (anchors.HasUv ? " uv" : " no-uv")
                 + " strays=" + anchors.Strays
                 + " (" + anchors.BuildMilliseconds.ToString("0.0") + " ms"
                 + (anchors.StrikeMilliseconds > 0f ? ", last hit " + anchors.StrikeMilliseconds.ToString("0.0") + " ms" : string.Empty)
                 + ")";
        }

        void Build()
        {
            _built = Time.time;
            _strays = 0;
            var clock = Stopwatch.GetTimestamp();

            var body = Size();
            var candidates = new List<Candidate>();
            var bones = new HashSet<Transform>();
            var uvKnown = true;
            try
            {
                uvKnown = Skinned(candidates, bones);
                Source = "skin";
                if (candidates.Count < MinCandidates)
                {
                    // Start clean for the static meshes, bones included.
                    candidates.Clear();
                    // Skinned bones are cleared, so static candidates are placed only by their own
                    // transforms.
                    bones.Clear();
                    uvKnown = Static(candidates);
                    Source = "mesh";
                }
            }
            catch (Exception error)
            {
                Jotunn.Logger.LogWarning("[ClassFx] body points: " + error.Message);
                // Any failure while sampling falls through to the capsule.
                candidates.Clear();
            }

            // Fewer than eight points from either kind of mesh brings the capsule instead.
            if (candidates.Count < MinCandidates)
            {
                candidates.Clear();
                Capsule(candidates, body);
                Source = "capsule";
                uvKnown = false;
            }

            var chosen = Spread(candidates, body);
            var lines = new BoneLines(bones);
            var picked = new Anchor[chosen.Count];
            for (var i = 0; i < chosen.Count; i++)
            {
                var c = chosen[i];

                var along = Vector3.up;
                var girth = body.Radius;
                var reach = 0.5f;
                // Skinned candidates carry no bone and take the nearest bone line. Static ones
                // ride their own transform and capsule ones the root, keeping the default
                // direction, girth and reach.
                var bone = c.Bone != null ? c.Bone : lines.Nearest(c.World, out along, out girth, out reach);
                if (bone == null) { bone = _root; along = Vector3.up; girth = body.Radius; reach = 0.5f; }

                var local = bone.InverseTransformPoint(c.World);
                // Adding the three components catches a NaN or infinity in any of them.
                if (float.IsNaN(local.x + local.y + local.z) || float.IsInfinity(local.x + local.y + local.z))
                {
                    // A bone with a degenerate transform gives no usable local point:
                    // take the world point against the root instead.
                    bone = _root;
                    local = bone.InverseTransformPoint(c.World);
                }

                // The surface's change per unit of UV along the two texture axes, in metres,
                // and the limb's direction expressed in those axes.
                var reachU = c.AlongU.magnitude;
                var reachV = c.AlongV.magnitude;
                var metres = new Vector2(reachU, reachV);
                var winding = 0f;
                // The limb's direction in texture units: each dot product divided by metres per
                // unit gives its step along U and V. An AlongU of length 0.5 means half a metre
                // per whole unit of U.
                if (reachU > MinUvReach && reachV > MinUvReach)
                    winding = Mathf.Atan2(Vector3.Dot(along, c.AlongV) / reachV,
                                          Vector3.Dot(along, c.AlongU) / reachU);
                else
                    metres = Vector2.zero; // no usable reading

                picked[i] = new Anchor
                {
                    Bone = bone,
                    Local = local,
                    Normal = bone.InverseTransformDirection(c.Normal),
                    Uv = c.Uv,
                    Mirror = c.Mirror ? 1f : 0f,
                    Along = bone.InverseTransformDirection(along),
                    Girth = girth,
                    Reach = reach,
                    Source = c.Source,
                    MetresPerUv = metres,
                    UvAlong = winding,
                    Solid = c.Solid
                };
            }

            All = WithoutOutliers(picked);

            HasUv = uvKnown;
            Strays = _strays;
            // Only a skinned build can later be checked for changed meshes.
            if (Source != "skin") _builtOn.Clear();

            BuildMilliseconds = (float)((Stopwatch.GetTimestamp() - clock)
                              * 1000.0 / Stopwatch.Frequency);
        }

        // A girth far above the bone's own median is a stray point, not its surface.
        static Anchor[] WithoutOutliers(Anchor[] anchors)
        {
            var limit = new Dictionary<Transform, List<float>>();
            foreach (var anchor in anchors)
            {
                if (!limit.TryGetValue(anchor.Bone, out var girths))
                    limit[anchor.Bone] = girths = new List<float>();
                girths.Add(anchor.Girth);
            }

            var ceiling = new Dictionary<Transform, float>();
            foreach (var pair in limit)
            {
                // A bone with fewer than five anchors has no median worth trusting and keeps them
                // all.
                if (pair.Value.Count < MinBonePoints) continue;
                pair.Value.Sort();
                // The upper middle value for an even count. Girths 0.10, 0.12, 0.15, 0.20 and 0.50
                // give a ceiling of 0.15 × 1.8 = 0.27, dropping 0.50.
                ceiling[pair.Key] = pair.Value[pair.Value.Count / 2] * OutlierGirth;
            }

            var kept = new List<Anchor>(anchors.Length);
            foreach (var anchor in anchors)
            {
                if (ceiling.TryGetValue(anchor.Bone, out var top) && anchor.Girth > top)
                {
                    _strays++;
                    continue;
                }
                kept.Add(anchor);
            }
            return kept.ToArray();
        }

        // One scratch mesh, baked into every skin the body has, rather than a new mesh per renderer.
        static Mesh _bakeScratch;

        static Mesh BakeScratch()
        {
            if (_bakeScratch == null)
            {
                _bakeScratch = new Mesh { name = "ClassFx_bake", hideFlags = HideFlags.HideAndDontSave };
            }
            return _bakeScratch;
        }

        bool Skinned(List<Candidate> candidates, HashSet<Transform> bones)
        {
            var renderers = SkinRenderers();
            var totalVertices = 0;
            _builtOn.Clear();
            foreach (var renderer in renderers)
            {
                totalVertices += renderer.sharedMesh.vertexCount;
                // Stored in pairs, renderer then its mesh, for SameMeshes to compare.
                _builtOn.Add(renderer.GetInstanceID());
                _builtOn.Add(renderer.sharedMesh.GetInstanceID());
            }
            var hasUV = true;

            foreach (var renderer in renderers)
            {
                var scratch = BakeScratch();
                // BakeMesh overwrites the one shared scratch mesh, so everything needed from it is
                // read before the next renderer bakes.
                renderer.BakeMesh(scratch, true);
                var vertices = scratch.vertices;
                if (vertices.Length == 0) continue;

                // The baked vertices come out either scaled or not; whichever matrix puts them
                // closest to the renderer's seen size is the one they are in.
                var size = ValheimClassObelisk.Marks.LimpRig.SeenBounds(renderer).size.magnitude;
                var world = renderer.transform.localToWorldMatrix;
                var rootOnly = Matrix4x4.TRS(renderer.transform.position,
                                             renderer.transform.rotation, Vector3.one);
                // Picking by size: if the baked vertices already carry the renderer's scale,
                // rootOnly matches the seen bounds better, and the full matrix would apply the
                // scale twice.
                var oriented = Mathf.Abs(WorldSize(vertices, world) - size)
                             < Mathf.Abs(WorldSize(vertices, rootOnly) - size);
                var toWorld = oriented ? world : rootOnly;

                hasUV &= Sample(candidates, vertices, scratch, renderer,
                                scratch.normals, scratch.uv, scratch.tangents,
                                toWorld, null, totalVertices);

                foreach (var bone in renderer.bones)
                    if (bone != null) bones.Add(bone);
            }
            return hasUV;
        }

        // Whether the skinned renderers and their meshes are still the ones the anchors were built on.
        bool SameMeshes()
        {
            if (_builtOn.Count == 0) return false;
            var renderers = SkinRenderers();
            // Two IDs per renderer: its own and its shared mesh's. Any change in count, renderer
            // or mesh counts as changed.
            if (renderers.Count * 2 != _builtOn.Count) return false;

            foreach (var renderer in renderers)
            {
                var matched = false;
                for (var i = 0; i + 1 < _builtOn.Count && !matched; i += 2)
                    matched = _builtOn[i] == renderer.GetInstanceID() && _builtOn[i + 1] == renderer.sharedMesh.GetInstanceID();
                if (!matched) return false;
            }
            return true;
        }

        List<SkinnedMeshRenderer> SkinRenderers()
        {
            var eligible = new List<SkinnedMeshRenderer>();
            var lowDetail = LowDetail();
            var held = FxOutline.HeldItems(_owner != null ? _owner.GetComponent<VisEquipment>() : null);
            // The body's skinned meshes, largest first: not our own effects, not lower levels
            // of detail, and not what is held in the hands.
            foreach (var renderer in _root.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (!renderer.enabled || renderer.sharedMesh == null) continue;
                if (renderer.sharedMesh.vertexCount < 12) continue;
                if (lowDetail.Contains(renderer)) continue;
                if (Ours(renderer.transform)) continue;
                if (Under(renderer.transform, held)) continue;
                eligible.Add(renderer);
            }
            // Largest first, so the cap of four keeps the meshes with the most vertices.
            eligible.Sort((a, b) => b.sharedMesh.vertexCount.CompareTo(a.sharedMesh.vertexCount));
            if (eligible.Count > MaxRenderers) eligible.RemoveRange(MaxRenderers, eligible.Count - MaxRenderers);
            return eligible;
        }

        /// <summary>
        /// Where the body was hit by a blow along the given ray.
        /// </summary>
        public static bool Strike(Character character, Vector3 point, Vector3 direction, out Anchor hit)
        {
            hit = default;
            if (direction.sqrMagnitude <= 1e-8f) return false;

            // now lets a body with no anchors build this frame even if another body already did.
            var anchors = Of(character, now: true);
            return anchors != null && anchors.StrikeAt(point, direction.normalized, out hit);
        }

        bool StrikeAt(Vector3 point, Vector3 direction, out Anchor hit)
        {
            hit = default;

            // The same blow asked again answers from what it resolved to the first time.
            for (var i = _struck.Count - 1; i >= 0; i--)
            {
                var earlier = _struck[i];
                // Expired blows are dropped in the same scan that looks for a match.
                if (Time.time - earlier.Time > StrikeKeptSeconds) { _struck.RemoveAt(i); continue; }
                var same = earlier.Point - point;
                // Matched on the point alone, within 0.1 mm; the direction is not compared.
                if (same.sqrMagnitude >= 1e-8f) continue;
                hit = earlier.Hit;
                // A remembered hit whose bone has since been destroyed answers false.
                return earlier.Found && hit.Bone != null;
            }

            // Only a few traces against the skin per frame; beyond that the nearest anchor
            // to the ray answers.
            if (_strikeFrame != Time.frameCount)
            {
                _strikeFrame = Time.frameCount;
                _strikesThisFrame = 0;
            }

            var body = Size();

            // Start back along the ray and let it travel beyond the figure.
            var from = point - direction * (body.Radius + StrikeBack);
            var length = body.Radius + StrikeBack + 2f * body.Radius + body.Height;

            var found = false;
            // Only a skin build traces triangles, and only within the per-frame budget and where
            // the nearness at the point is above zero.
            if (Source == "skin" && _strikesThisFrame < MaxStrikesPerFrame && BodySpots.NearnessAt(point) > 0f)
            {
                _strikesThisFrame++;
                var clock = Stopwatch.GetTimestamp();
                try { found = OnSkinLine(from, direction, length, out hit); }
                catch (Exception error) { Jotunn.Logger.LogWarning("[ClassFx] skin hit: " + error.Message); }
                // Updated only when a trace ran.
                StrikeMilliseconds = (float)((Stopwatch.GetTimestamp() - clock)
                                   * 1000.0 / Stopwatch.Frequency);
            }

            // Without a traced hit, the nearest anchor within 0.3 m of the segment answers.
            if (!found) found = NearLine(from, direction, length, out hit);

            _struck.Add(new Struck { Point = point, Time = Time.time, Found = found, Hit = hit });
            // Only the twelve latest blows are kept, oldest dropped first.
            if (_struck.Count > StrikesKept) _struck.RemoveAt(0);
            return found;
        }

        /* -----------------------------------------------------------------------------
         * A ray against the body's own triangles, with the interpolated UV at the hit.
         * ----------------------------------------------------------------------------- */

        bool OnSkinLine(Vector3 from, Vector3 direction, float length, out Anchor hit)
        {
            hit = default;
            var nearest = float.MaxValue;
            var farthest = -1f;
            var faceNormal = Vector3.zero;
            var uvAt = Vector2.zero;
            Renderer struck = null;
            var bones = new HashSet<Transform>();

            foreach (var renderer in SkinRenderers())
            {
                foreach (var bone in renderer.bones)
                    if (bone != null) bones.Add(bone);

                var box = ValheimClassObelisk.Marks.LimpRig.SeenBounds(renderer);
                box.Expand(BoxSlack);
                // Expand adds 0.6 to the box's size, 0.3 m on each side. A renderer whose box the
                // ray misses, or reaches only past its end, is never baked.
                if (!box.IntersectRay(new Ray(from, direction), out var entry) || entry > length) continue;

                var scratch = BakeScratch();
                renderer.BakeMesh(scratch, true);
                var vertices = scratch.vertices;
                if (vertices.Length == 0) continue;

                var rootOnly = Matrix4x4.TRS(renderer.transform.position,
                                             renderer.transform.rotation, Vector3.one);
                var world = renderer.transform.localToWorldMatrix;
                var size = ValheimClassObelisk.Marks.LimpRig.SeenBounds(renderer).size.magnitude;
                var toWorld = Mathf.Abs(WorldSize(vertices, world) - size)
                            < Mathf.Abs(WorldSize(vertices, rootOnly) - size) ? world : rootOnly;

                // The ray in the baked mesh's own space, as a start and a full-length span.
                var toMesh = toWorld.inverse;
                var start = toMesh.MultiplyPoint3x4(from);
                var span = toMesh.MultiplyPoint3x4(from + direction * length) - start;

                var topology = Topology.Of(renderer.sharedMesh, scratch);
                // UVs are used only when there is exactly one per vertex.
                var hasUv = topology.Uv != null && topology.Uv.Length == vertices.Length;
                if (!ShadowVeilBody.TryGetOriginalMaterials(renderer, out var materials))
                    materials = renderer.sharedMaterials;

                for (var part = 0; part < topology.Triangles.Length; part++)
                {
                    var triangles = topology.Triangles[part];
                    // Submesh index matches material index. A part with no material or no usable
                    // UVs is tested on its triangles alone.
                    var mask = hasUv && materials != null && part < materials.Length ? AlphaMap.Of(materials[part]) : null;

                    for (var t = 0; t + 2 < triangles.Length; t += 3)
                    {
                        var p0 = vertices[triangles[t]];
                        var edge1 = vertices[triangles[t + 1]] - p0;
                        var edge2 = vertices[triangles[t + 2]] - p0;

                        var across = Vector3.Cross(span, edge2);
                        var determinant = Vector3.Dot(edge1, across);
                        // A determinant near zero means the ray runs parallel to the triangle's
                        // plane and has no single crossing.
                        if (determinant > -1e-20f && determinant < 1e-20f) continue;

                        var inverse = 1f / determinant;
                        var offset = start - p0;
                        var u = Vector3.Dot(offset, across) * inverse;
                        // EdgeSlack lets a crossing exactly on a shared edge count on both
                        // triangles, so rounding cannot let a ray slip through a seam.
                        if (u < -EdgeSlack || u > 1f + EdgeSlack) continue;

                        var up = Vector3.Cross(offset, edge1);
                        var v = Vector3.Dot(span, up) * inverse;
                        if (v < -EdgeSlack || u + v > 1f + EdgeSlack) continue;

                        // distance is the crossing's fraction of the whole span: 0 at the ray's
                        // start, 1 at its end. The span was built at full length so the same
                        // fraction holds in world space.
                        var distance = Vector3.Dot(edge2, up) * inverse;
                        if (distance < 0f || distance > 1f) continue;
                        // A crossing between the nearest and the farthest already found changes
                        // neither, so its UV and cut-out test are skipped.
                        if (distance >= nearest && distance <= farthest) continue;

                        var uvHere = Vector2.zero;
                        if (hasUv)
                        {
                            uvHere = topology.Uv[triangles[t]] * (1f - u - v)
                                   + topology.Uv[triangles[t + 1]] * u
                                   + topology.Uv[triangles[t + 2]] * v;
                            // A cut-out texel is no surface at all.
                            if (mask != null && !mask.Opaque(uvHere)) continue;
                        }

                        // Every opaque crossing can push the far end out, so Through runs from the
                        // first crossing to the last. With a 4 m ray, crossings at 0.2 and 0.45
                        // give 1 m.
                        farthest = Mathf.Max(farthest, distance);
                        if (distance < nearest)
                        {
                            nearest = distance;
                            uvAt = uvHere;
                            struck = renderer;
                            faceNormal = toWorld.MultiplyVector(Vector3.Cross(edge1, edge2));
                        }
                    }
                }
            }

            if (struck == null) return false;

            // nearest is a fraction of length; this turns it back into a point on the world ray.
            var point = from + direction * (nearest * length);
            // A face with no area gives the reverse of the ray as its normal.
            var normal = faceNormal.sqrMagnitude > 1e-20f ? faceNormal.normalized : -direction;
            // The face normal follows the triangle's winding. Turning it against the ray makes it
            // always face back the way the blow came.
            if (Vector3.Dot(normal, direction) > 0f) normal = -normal;

            // The nearest anchor, preferring those on the mesh that was struck.
            var closest = -1;
            var best = float.MaxValue;
            for (var i = 0; i < All.Length; i++)
            {
                if (All[i].Bone == null) continue;
                // The cost is squared distance times 4, so an anchor on another mesh wins only
                // when it is less than half as far away.
                var cost = (Point(All[i]) - point).sqrMagnitude * (All[i].Source == struck ? 1f : OtherMeshPenalty);
                if (cost < best)
                {
                    best = cost;
                    closest = i;
                }
            }
            // The hit starts as a copy of the nearest anchor, so Solid, Mirror, UvAlong and
            // MetresPerUv come from that anchor. The fields set below are replaced with the struck
            // point's own. With no anchors it starts empty.
            hit = closest < 0 ? default : All[closest];

            var limb = new BoneLines(bones).Nearest(point, out var along, out var girth, out var reach);
            if (limb == null)
            {
                // With no bone lines, the nearest anchor's limb, direction, girth and reach are
                // used.
                limb = hit.Bone != null ? hit.Bone : _root;
                along = hit.Bone != null ? hit.Bone.TransformDirection(hit.Along) : Vector3.up;
                girth = hit.Girth;
                reach = hit.Reach;
            }

            var local = limb.InverseTransformPoint(point);
            if (float.IsNaN(local.x + local.y + local.z) || float.IsInfinity(local.x + local.y + local.z))
            {
                limb = _root;
                local = limb.InverseTransformPoint(point);
            }

            hit.Bone = limb;
            hit.Local = local;
            hit.Normal = limb.InverseTransformDirection(normal);
            hit.Along = limb.InverseTransformDirection(along);
            hit.Girth = girth;
            hit.Reach = reach;
            hit.Uv = uvAt;
            hit.Source = struck;
            // Through is zero when the ray crossed only once.
            hit.Through = Mathf.Max(0f, farthest - nearest) * length;
            return true;
        }

        // The anchor nearest the ray, if any lies close enough to it.
        bool NearLine(Vector3 from, Vector3 direction, float length, out Anchor hit)
        {
            hit = default;
            var best = StrikeNear * StrikeNear;
            var found = false;
            foreach (var anchor in All)
            {
                if (anchor.Bone == null) continue;

                var offset = Point(anchor) - from;
                // Clamped to the segment, so anchors before its start or past its end are measured
                // to that end.
                var along = Mathf.Clamp(Vector3.Dot(offset, direction), 0f, length);
                var distance = (offset - direction * along).sqrMagnitude;
                if (distance < best)
                {
                    best = distance;
                    hit = anchor;
                    found = true;
                }
            }
            return found;
        }

        bool Static(List<Candidate> candidates)
        {
            var filters = new List<MeshFilter>();
            var lowDetail = LowDetail();
            var held = FxOutline.HeldItems(_owner != null ? _owner.GetComponent<VisEquipment>() : null);
            var totalVertices = 0;
            foreach (var filter in _root.GetComponentsInChildren<MeshFilter>(false))
            {
                var renderer = filter.GetComponent<MeshRenderer>();
                if (renderer == null || !renderer.enabled) continue;
                // Reading the vertices of an unreadable mesh throws, so those meshes are passed
                // over.
                if (filter.sharedMesh == null || !filter.sharedMesh.isReadable) continue;
                if (filter.sharedMesh.vertexCount < 12) continue;
                if (lowDetail.Contains(renderer)) continue;
                if (Ours(filter.transform)) continue;
                if (Under(filter.transform, held)) continue;
                filters.Add(filter);
                totalVertices += filter.sharedMesh.vertexCount;
            }

            var hasUV = true;
            foreach (var filter in filters)
            {
                var mesh = filter.sharedMesh;
                hasUV &= Sample(candidates, mesh.vertices, mesh, filter.GetComponent<MeshRenderer>(),
                                mesh.normals, mesh.uv, mesh.tangents,
                                filter.transform.localToWorldMatrix, filter.transform, totalVertices);
            }
            return hasUV;
        }

        /// <summary>
        /// Evenly spaced vertices of one mesh, its share of the candidates by its share of
        /// the vertices, keeping those that lie on the skin and not in a cut-out.
        /// </summary>
        static bool Sample(List<Candidate> candidates, Vector3[] vertices, Mesh mesh, Renderer source,
                           Vector3[] normals, Vector2[] uvs, Vector4[] tangents,
                           Matrix4x4 toWorld, Transform bone, int totalVertices)
        {
            var hasUv = uvs != null && uvs.Length == vertices.Length;
            // Example: a mesh holding 3000 of 6000 vertices gets ceil(400 × 0.5) = 200 picks, a
            // step of 15 and a random start in [0, 15). Each build therefore samples slightly
            // different vertices.
            var count = Mathf.Clamp(Mathf.CeilToInt(MaxCandidates * (vertices.Length / (float)Mathf.Max(1, totalVertices))),
                                    1, vertices.Length);
            var step = vertices.Length / (float)count;
            var offset = UnityEngine.Random.value * step;

            var picked = new bool[vertices.Length];
            for (var i = 0; i < count; i++)
                picked[Mathf.Min(vertices.Length - 1, (int)(offset + i * step))] = true;

            if (!ShadowVeilBody.TryGetOriginalMaterials(source, out var materials))
                materials = source.sharedMaterials;

            var onSkin = OnSkin(mesh, materials, vertices, hasUv ? uvs : null, picked,
                                out var next, out var last, out var solid);
            var hasTangents = tangents != null && tangents.Length == vertices.Length;

            for (var i = 0; i < count; i++)
            {
                // This must be the same index formula used when marking picked, or solid shares
                // would be read off vertices that were never measured.
                var v = Mathf.Min(vertices.Length - 1, (int)(offset + i * step));
                if (!onSkin[v])
                {
                    _strays++;
                    continue;
                }

                // A vertex without a normal faces up.
                var normal = v < normals.Length ? toWorld.MultiplyVector(normals[v]) : Vector3.up;
                var world = toWorld.MultiplyPoint3x4(vertices[v]);
                var alongU = Vector3.zero;
                var alongV = Vector3.zero;
                // next is -1 for a vertex on no kept triangle. Such a vertex gets no UV axes, and
                // its anchor gets zero metres per UV.
                if (hasUv && next[v] >= 0)
                    UvAxes(world, toWorld.MultiplyPoint3x4(vertices[next[v]]), toWorld.MultiplyPoint3x4(vertices[last[v]]),
                           uvs[v], uvs[next[v]], uvs[last[v]], out alongU, out alongV);

                // Tangent w is ±1; a negative one marks a mirrored UV layout.
                candidates.Add(new Candidate
                {
                    Bone = bone,
                    World = world,
                    Normal = normal.sqrMagnitude > 1e-8f ? normal.normalized : Vector3.up,
                    Uv = hasUv ? uvs[v] : Vector2.zero,
                    Solid = solid[v],
                    Mirror = hasTangents && tangents[v].w < -0.5f,
                    Source = source,
                    AlongU = alongU,
                    AlongV = alongV
                });
            }
            return hasUv;
        }

        /// <summary>
        /// Which vertices lie on the visible skin: on a triangle of some size and on a texel
        /// that is not cut out. A part that is mostly holes is kept whole. Also gives each
        /// vertex two neighbours on a triangle, and the solid share around each picked one.
        /// </summary>
        static bool[] OnSkin(Mesh mesh, Material[] materials, Vector3[] vertices, Vector2[] uvs, bool[] picked,
                             out int[] next, out int[] last, out float[] solid)
        {
            var kept = new bool[vertices.Length];
            next = new int[vertices.Length];
            last = new int[vertices.Length];
            solid = new float[vertices.Length];
            for (var i = 0; i < next.Length; i++)
            {
                next[i] = -1;
                solid[i] = 1f;
            }

            // Needs at least one vertex. Using every eighth vertex is enough for a size.
            var box = new Bounds(vertices[0], Vector3.zero);
            for (var i = BoundsStride; i < vertices.Length; i += BoundsStride) box.Encapsulate(vertices[i]);
            var extent = box.size.sqrMagnitude;
            // extent is the squared box diagonal, so minArea grows with size to the fourth power,
            // like the squared cross product it is compared with. A 2 m diagonal gives 1.6e-11,
            // dropping triangles under about 2e-6 m².
            var minArea = MinTriangle * extent * extent;

            var holes = new bool[vertices.Length];
            var parts = Mathf.Max(1, mesh.subMeshCount);
            for (var part = 0; part < parts; part++)
            {
                var triangles = mesh.subMeshCount > 0 ? mesh.GetTriangles(part) : mesh.triangles;
                var mask = uvs != null && materials != null && part < materials.Length ? AlphaMap.Of(materials[part]) : null;
                var skin = 0;
                var hole = 0;

                for (var t = 0; t + 2 < triangles.Length; t += 3)
                {
                    var a = triangles[t];
                    var b = triangles[t + 1];
                    var c = triangles[t + 2];
                    if (Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]).sqrMagnitude <= minArea) continue;

                    for (var corner = 0; corner < 3; corner++)
                    {
                        var v = triangles[t + corner];
                        // next and last come from the first large enough triangle that uses the
                        // vertex. They stay -1 for a vertex on none.
                        if (next[v] < 0)
                        {
                            next[v] = triangles[t + (corner + 1) % 3];
                            last[v] = triangles[t + (corner + 2) % 3];
                        }
                        // The solid share is measured once, on the first visit to a picked vertex,
                        // and only in a part that has a mask.
                        if (mask != null && !holes[v] && !kept[v] && picked[v])
                            solid[v] = mask.Share(uvs[v]);

                        if (mask != null && !mask.Opaque(uvs[v]))
                        {
                            // Each vertex is counted once, as hole or as skin.
                            hole += holes[v] ? 0 : 1;
                            holes[v] = true;
                        }
                        else
                        {
                            skin += kept[v] ? 0 : 1;
                            kept[v] = true;
                        }
                    }
                }

                // Example: with 40 skin vertices, 61 or more hole vertices keep every vertex of
                // the part.
                if (hole > skin * MostlyHoles)
                    for (var i = 0; i < triangles.Length; i++) kept[triangles[i]] = true;
            }
            return kept;
        }

        // The world distance per unit of U and of V across a triangle.
        static void UvAxes(Vector3 p0, Vector3 p1, Vector3 p2, Vector2 t0, Vector2 t1, Vector2 t2,
                           out Vector3 alongU, out Vector3 alongV)
        {
            var edge1 = p1 - p0;
            var edge2 = p2 - p0;
            var uv1 = t1 - t0;
            var uv2 = t2 - t0;
            var determinant = uv1.x * uv2.y - uv2.x * uv1.y;
            if (Mathf.Abs(determinant) < MinTriangle)
            {
                alongU = Vector3.zero;
                alongV = Vector3.zero;
                return;
            }
            // Solving the two edges against their UV steps gives the change of position per unit
            // of U and of V. A UV triangle with no area gives none.
            alongU = (edge1 * uv2.y - edge2 * uv1.y) / determinant;
            alongV = (edge2 * uv1.x - edge1 * uv2.x) / determinant;
        }

        static float WorldSize(Vector3[] vertices, Matrix4x4 toWorld)
        {
            var box = new Bounds(toWorld.MultiplyPoint3x4(vertices[0]), Vector3.zero);
            for (var i = BoundsStride; i < vertices.Length; i += BoundsStride)
                box.Encapsulate(toWorld.MultiplyPoint3x4(vertices[i]));
            return box.size.magnitude;
        }

        // Points around an upright cylinder the body's size, when no mesh gives any.
        void Capsule(List<Candidate> candidates, Body body)
        {
            // Points sit at 0.85 of the radius, up to 0.42 of the height above or below the
            // centre, placed at random on each build.
            for (var i = 0; i < CapsulePoints; i++)
            {
                var angle = UnityEngine.Random.value * Mathf.PI * 2f;
                var round = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                candidates.Add(new Candidate
                {
                    Bone = _root,
                    World = body.Centre + round * (body.Radius * 0.85f)
                          + Vector3.up * (UnityEngine.Random.Range(-0.42f, 0.42f) * body.Height),
                    Normal = round,
                    Solid = 1f
                });
            }
        }

        /// <summary>
        /// Picks candidates spread over the body, starting at the chest and each time taking
        /// the one farthest from all picked so far, points away from the chest counting less.
        /// </summary>
        static List<Candidate> Spread(List<Candidate> candidates, Body body)
        {
            var chosen = new List<Candidate>();
            var count = candidates.Count;
            if (count == 0) return chosen;

            var chest = body.Centre + Vector3.up * (body.Height * 0.15f);
            var span = Mathf.Max(0.2f, Mathf.Max(body.Height * 0.5f, body.Radius));
            var points = new Vector3[count];
            var weight = new float[count];
            var gap = new float[count];
            var next = 0;
            var closest = float.MaxValue;
            for (var i = 0; i < count; i++)
            {
                points[i] = candidates[i].World;
                var distance = (points[i] - chest).magnitude;
                // The weight falls from 1 at the chest to LimbWeight at span away. A point half a
                // span out scores 0.75 of its squared gap.
                weight[i] = Mathf.Lerp(1f, LimbWeight, Mathf.Clamp01(distance / span));
                gap[i] = float.MaxValue;
                if (distance < closest)
                {
                    closest = distance;
                    next = i;
                }
            }

            var wanted = Mathf.Min(MaxAnchors, count);
            // next drops to -1 once every candidate has been taken.
            for (var n = 0; n < wanted && next >= 0; n++)
            {
                var at = points[next];
                chosen.Add(candidates[next]);
                // -1 marks a taken candidate, so it is never scored again.
                gap[next] = -1f;

                var best = -1f;
                next = -1;
                for (var i = 0; i < count; i++)
                {
                    if (gap[i] < 0f) continue;
                    var distance = (points[i] - at).sqrMagnitude;
                    if (distance < gap[i]) gap[i] = distance;
                    // Farthest-point selection: each round takes the candidate whose weighted
                    // squared distance to its nearest chosen point is largest.
                    var score = gap[i] * weight[i];
                    if (score > best)
                    {
                        best = score;
                        next = i;
                    }
                }
            }
            return chosen;
        }

        // Renderers that only show at a lower level of detail.
        HashSet<Renderer> LowDetail()
        {
            var low = new HashSet<Renderer>();
            foreach (var group in _root.GetComponentsInChildren<LODGroup>(false))
            {
                var lods = group.GetLODs();
                var top = new HashSet<Renderer>();
                if (lods.Length != 0 && lods[0].renderers != null)
                    foreach (var renderer in lods[0].renderers) top.Add(renderer);

                for (var i = 1; i < lods.Length; i++)
                {
                    if (lods[i].renderers == null) continue;
                    foreach (var renderer in lods[i].renderers)
                        if (renderer != null && !top.Contains(renderer)) low.Add(renderer);
                }
            }
            return low;
        }

        // Our own effect objects, hung under the body.
        bool Ours(Transform node)
        {
            // The walk stops at the root, so the body's own name never counts.
            for (var at = node; at != null && at != _root; at = at.parent)
                if (at.name.StartsWith("ClassFx", StringComparison.Ordinal)) return true;
            return false;
        }

        static bool Under(Transform node, Transform[] parents)
        {
            // IsChildOf is also true for the node itself, so a held item's own renderer is
            // excluded, not only its children.
            foreach (var parent in parents)
                if (parent != null && node.IsChildOf(parent)) return true;
            return false;
        }

        /// <summary>
        /// What a triangle's corners reference and the mesh's UVs. The topology never changes
        /// across a mesh's life, so it is read once per mesh.
        /// </summary>
        sealed class Topology
        {
            const int Most = 256;

            static readonly Dictionary<int, Topology> Cache = new Dictionary<int, Topology>();

            public int[][] Triangles;
            public Vector2[] Uv;

            public static Topology Of(Mesh shared, Mesh baked)
            {
                // Keyed on the shared mesh, so every renderer wearing it reuses one entry.
                if (Cache.TryGetValue(shared.GetInstanceID(), out var found)) return found;

                var parts = Mathf.Max(1, baked.subMeshCount);
                found = new Topology { Triangles = new int[parts][], Uv = baked.uv };
                for (var part = 0; part < parts; part++)
                    found.Triangles[part] = baked.subMeshCount > 0 ? baked.GetTriangles(part) : baked.triangles;

                // The cache is emptied whole once it holds 256 meshes, not trimmed one entry at a
                // time.
                if (Cache.Count >= Most) Cache.Clear();
                Cache[shared.GetInstanceID()] = found;
                return found;
            }
        }

        /// <summary>
        /// A material's masked texture, read back alpha only, so a hit can be tested against
        /// the cut-out itself rather than the triangle. Each texture is read once and held.
        /// </summary>
        sealed class AlphaMap
        {
            const int Size = 128;
            const int ShareReach = 3;           // a texel's surroundings, not its address

            static readonly Dictionary<int, byte[]> Cache = new Dictionary<int, byte[]>();

            readonly byte[] _alpha;
            readonly int _cutoff;

            AlphaMap(byte[] alpha, float cutoff)
            {
                _alpha = alpha;
                // The cutoff in alpha bytes: 0.4 becomes 102.
                _cutoff = Mathf.RoundToInt(Mathf.Clamp01(cutoff) * 255f);
            }

            /// <summary>
            /// The material's map, unless it has no cutoff or no texture to mask with.
            /// </summary>
            public static AlphaMap Of(Material material)
            {
                if (material == null || !material.HasProperty("_Cutoff") || !material.HasProperty("_MainTex")) return null;

                var cutoff = material.GetFloat("_Cutoff");
                var texture = material.mainTexture;
                // A cutoff of 0.01 or less is taken as no cut-out at all.
                if (texture == null || cutoff <= 0.01f) return null;

                if (!Cache.TryGetValue(texture.GetInstanceID(), out var alpha))
                {
                    alpha = Read(texture);
                    Cache[texture.GetInstanceID()] = alpha;
                }
                // A failed read is cached as null, so that texture is never read again and never
                // masks.
                return alpha == null ? null : new AlphaMap(alpha, cutoff);
            }

            /// <summary>Wraps around, as a repeating sampler does.</summary>
            public bool Opaque(Vector2 uv)
            {
                // Rows follow V and columns U. Wrap maps -1 to 127 and 128 to 0.
                return _alpha[Wrap(Mathf.FloorToInt(uv.y * Size)) * Size + Wrap(Mathf.FloorToInt(uv.x * Size))] >= _cutoff;
            }

            /// <summary>The share of the neighbourhood that is not cut out, out of one.</summary>
            public float Share(Vector2 uv)
            {
                var col = Mathf.FloorToInt(uv.x * Size);
                var row = Mathf.FloorToInt(uv.y * Size);

                var kept = 0;
                var seen = 0;
                for (var dy = -ShareReach; dy <= ShareReach; dy++)
                {
                    for (var dx = -ShareReach; dx <= ShareReach; dx++)
                    {
                        // A 7 × 7 block of 49 texels, wrapping at the texture's edges.
                        kept += _alpha[Wrap(row + dy) * Size + Wrap(col + dx)] >= _cutoff ? 1 : 0;
                        seen++;
                    }
                }
                return kept / (float)seen;
            }

            static int Wrap(int i)
            {
                var wrapped = i % Size;
                return wrapped < 0 ? wrapped + Size : wrapped;
            }

            static byte[] Read(Texture texture)
            {
                var small = RenderTexture.GetTemporary(Size, Size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                var was = RenderTexture.active;
                Texture2D copy = null;
                try
                {
                    // The blit scales any texture to 128 × 128, so cut-outs finer than a texel at
                    // that size are lost.
                    Graphics.Blit(texture, small);

                    RenderTexture.active = small;
                    copy = new Texture2D(Size, Size, TextureFormat.RGBA32, false, true);
                    copy.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
                    var pixels = copy.GetPixels32();
                    var alpha = new byte[pixels.Length];
                    for (var i = 0; i < alpha.Length; i++) alpha[i] = pixels[i].a;
                    return alpha;
                }
                catch (Exception error)
                {
                    // The failure is cached as null too, so this is said once per texture.
                    Jotunn.Logger.LogWarning("[ClassFx] could not read a skin texture: " + error.Message);
                    return null;
                }
                finally
                {
                    // The active render texture is put back and the temporary released even when
                    // the readback throws.
                    RenderTexture.active = was;
                    RenderTexture.ReleaseTemporary(small);
                    if (copy != null) Destroy(copy);
                }
            }
        }

        /// <summary>
        /// Each bone as a line segment toward its child, for finding which limb a point is on,
        /// how far from its axis and how far along it.
        /// </summary>
        sealed class BoneLines
        {
            const float PastEndPenalty = 1.1f;
            const float MinLength = 0.01f;

            readonly List<Transform> _bone = new List<Transform>();
            readonly List<Vector3> _from = new List<Vector3>();
            readonly List<Vector3> _along = new List<Vector3>();

            public BoneLines(HashSet<Transform> bones)
            {
                foreach (var bone in bones)
                {
                    var origin = bone.position;
                    var linked = false;
                    var longest = Vector3.zero;
                    for (var i = 0; i < bone.childCount; i++)
                    {
                        var child = bone.GetChild(i);
                        var toChild = child.position - origin;
                        if (bones.Contains(child))
                        {
                            // A bone gets one line per child in the set, so a branching bone is
                            // tried along each branch.
                            Add(bone, origin, toChild);
                            linked = true;
                        }
                        else if (toChild.sqrMagnitude > longest.sqrMagnitude)
                        {
                            longest = toChild;
                        }
                    }
                    // A bone with no child in the set points at its longest other child. It gets
                    // no length when that child is under 1 cm, and then scores by distance to its
                    // origin with the past-end weight.
                    if (!linked) Add(bone, origin, longest.magnitude >= MinLength ? longest : Vector3.zero);
                }
            }

            void Add(Transform bone, Vector3 from, Vector3 along)
            {
                _bone.Add(bone);
                _from.Add(from);
                _along.Add(along);
            }

            public Transform Nearest(Vector3 point, out Vector3 direction, out float distance, out float reach)
            {
                Transform nearest = null;
                var best = float.MaxValue;
                var bestSquared = 0f;
                direction = Vector3.up;
                reach = -1f;
                for (var i = 0; i < _bone.Count; i++)
                {
                    var along = _along[i];
                    var offset = point - _from[i];
                    var lengthSquared = along.sqrMagnitude;
                    var fraction = lengthSquared > 1e-8f ? Vector3.Dot(offset, along) / lengthSquared : -1f;
                    var squared = (offset - along * Mathf.Clamp01(fraction)).sqrMagnitude;
                    // Past either end the squared distance counts 1.1 times, so a point near a
                    // joint goes to the segment it lies along. 10 cm past an end counts as about
                    // 10.5 cm.
                    var cost = fraction < 0f || fraction > 1f ? squared * PastEndPenalty : squared;
                    if (cost < best)
                    {
                        best = cost;
                        bestSquared = squared;
                        nearest = _bone[i];
                        direction = lengthSquared > 1e-8f ? along / Mathf.Sqrt(lengthSquared) : Vector3.up;
                        // reach is the unclamped fraction: 0 at the bone, 1 at the child, outside
                        // that past the ends, and -1 for a line with no length.
                        reach = fraction;
                    }
                }
                distance = nearest != null ? Mathf.Sqrt(bestSquared) : 0f;
                return nearest;
            }
        }
    }
}
