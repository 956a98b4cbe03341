/*
 * Paints a blood ribbon along the cutting edge of an axe a player holds, and drips particles from
 * it. The component polls the player's right-hand item a few times a second. It rebuilds when that
 * item changes, or when the last build asked for a retry. A rebuild destroys the old strips and
 * walks the item's mesh renderers. For each mesh it finds the axe head by comparing how wide the
 * two ends of its longest axis spread, outlines the head in a side view, and lays a layered ribbon
 * along the outline run on each side of the haft. Each ribbon's midline becomes a drip source that
 * Update samples every frame, and a static side-view cache shared by the blade probes is emptied
 * after every rebuild.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    // Blood only where the blade is. Each axe's head is projected side-on,
    // rasterised, dilated then eroded, traced into an outline, and the edge run
    // on each side of the haft gets a fringed strip; drops fall from those edges.
    internal sealed class BloodEdge : MonoBehaviour
    {
        /// <summary>
        /// Number of round drops scattered over the generated texture; each gets a seeded position,
        /// height and radius.
        /// </summary>
        private const int Bins = 14;
        /// <summary>
        /// Shared by every instance and never destroyed by Clear, so strips built after the first
        /// reuse it.
        /// </summary>
        private static Material _material;

        // Weapon swaps happen in the inventory screen while nothing renders; poll
        // cheaply and rebuild when the held item changes, or once more when the
        // last build asked for a retry.
        private const float SwapCheckSeconds = 0.2f;

        // Hands closer than this are taken as one grip; a bake then waits and
        // retries on the next check.
        private const float DualHandsApart = 0.45f;

        // Drops off held edges. One system serves all bits.
        private ParticleSystem _dripSystem;
        /// <summary>
        /// Fractional drops carried from frame to frame. At 3 per second per edge with two edges at
        /// 60 fps, each frame adds 0.1, so one drop leaves every ten frames.
        /// </summary>
        private float _dripDebt;
        private const float DripsPerSecond = 3f;

        /// <summary>
        /// Set once by Build; a null player stops all polling but still lets existing drips run.
        /// </summary>
        private Player _player;
        /// <summary>
        /// The held object the current strips were built for, compared by reference on each poll.
        /// </summary>
        private GameObject _item;
        private float _nextCheck;
        /// <summary>
        /// Set only by AddBaked when the hands are too close; Rebuild clears it first, so only the
        /// newest build decides.
        /// </summary>
        private bool _retry;
        /// <summary>
        /// Everything in these three lists is owned by this component and destroyed in Clear.
        /// </summary>
        private readonly List<GameObject> _strips = new List<GameObject>();
        private readonly List<Mesh> _meshes = new List<Mesh>();
        private readonly List<GameObject> _drips = new List<GameObject>();
        /// <summary>
        /// Each entry pairs a transform with strip midline points in that transform's local space.
        /// EmitDrips converts them to world space at emit time, so drops follow the moving weapon.
        /// </summary>
        private readonly List<KeyValuePair<Transform, Vector3[]>> _bits =
            new List<KeyValuePair<Transform, Vector3[]>>();
        /// <summary>
        /// Whichever instance ran EmitDrips most recently; DripDebug reads only this one.
        /// </summary>
        private static BloodEdge _last;
        private int _emitted;

        /// <summary>
        /// Static, so it holds the report of the latest rebuild by any instance, joined with "; ".
        /// </summary>
        public static string LastReport = "never built";

        // The side projection of the blade triangles is cached for the current
        // mesh and axes, and released after each rebuild.
        private static Vector3[] _projLocal;
        private static int[] _projTris;
        /// <summary>
        /// Minus one never matches a real key, which is axisL*9+axisP*3+axisT and so lies in 0..26.
        /// </summary>
        private static int _projAxes = -1;
        private static SideView _proj;

        public int Strips { get { return _strips.Count; } }

        /// <summary>
        /// Builds at once so strips exist before the first Update. The first poll then sees the
        /// same item and only rebuilds if this build asked for a retry.
        /// </summary>
        public static BloodEdge Build(GameObject root, Player player)
        {
            var e = root.AddComponent<BloodEdge>();
            e._player = player;
            e.Rebuild();
            return e;
        }

        private void Update()
        {
            // Runs every frame, ahead of the poll throttle, so drops keep flowing between checks.
            EmitDrips();
            if (_player == null || Time.time < _nextCheck) return;
            _nextCheck = Time.time + SwapCheckSeconds;
            GameObject item = HeldItem(_player);
            // A destroyed item compares equal to null under Unity's overloaded equality, so the
            // item test alone misses it. The strip test catches baked strips that sit on the hands
            // and outlive the item.
            if (_retry || item != _item || (item == null && StripAlive())) Rebuild();
        }

        /// <summary>
        /// True while any strip object has not been destroyed.
        /// </summary>
        private bool StripAlive()
        {
            foreach (var s in _strips) if (s != null) return true;
            return false;
        }

        private void Rebuild()
        {
            // Everything from the previous build goes first, including the drip system and its
            // edges.
            Clear();
            _retry = false;
            _item = HeldItem(_player);
            var report = new List<string>();
            // A held object that is not an axe still clears the old strips and leaves none.
            if (_item == null || !HoldsAxe(_player))
            {
                report.Add("no axe held");
            }
            else
            {
                try
                {
                    // The finally releases the static projection cache even if a renderer throws.
                    // The cache holds references to this build's vertex and index arrays.
                    foreach (Renderer r in Renderers(_item)) AddFor(r, report);
                    // Drops need at least one edge to leave from, so no system is made for a
                    // failed build.
                    if (_bits.Count > 0) AddDrips();
                }
                finally { ReleaseProjection(); }
            }

            // Every step of the build appends a line here, giving one summary per rebuild.
            LastReport = string.Join("; ", report.ToArray());
        }

        private void AddDrips()
        {
            // Both rate and speed are zero, so the system makes nothing by itself. EmitDrips sets
            // each drop's position, size and life, drawn from the same ranges as here, and gravity
            // pulls it down.
            _dripSystem = Fx.Layer(gameObject, new FxSpec
            {
                Name = "drips",
                Texture = "fx_drop",
                Additive = false,
                Loop = true,
                Burst = 0,
                Rate = 0f,                 // emitted on demand, see EmitDrips
                LifeMin = 0.6f,
                LifeMax = 0.9f,
                SpeedMin = 0f,
                SpeedMax = 0f,
                Gravity = 1.2f,
                SizeMin = 0.03f,
                SizeMax = 0.045f,
                RotationMin = 0f,
                RotationMax = 0f,
                ColorA = new Color(0.85f, 0.06f, 0.06f),
                ColorB = new Color(0.60f, 0.02f, 0.03f),
                OverLife = Fx.FadeInOut(0.05f, 0.8f),
                SizeOverLife = Fx.Grow(0.7f, 1f),
                World = true,
                MaxParticles = 48,
                Intensity = 1.5f,
                Shape = FxShape.Point,
                Render = ParticleSystemRenderMode.Stretch,
                LengthScale = 1.6f,
                VelocityScale = 0.06f,
            });
            // Recorded so Clear destroys the system's object along with the strips.
            if (_dripSystem != null) _drips.Add(_dripSystem.gameObject);
        }

        /// <summary>
        /// Status string for the most recent emitting instance: edge count, system state, drops
        /// emitted so far, and a sample.
        /// </summary>
        public static string DripDebug()
        {
            BloodEdge e = _last;
            if (e == null) return "no edge";
            ParticleSystem ps = e._dripSystem;
            return "bits=" + e._bits.Count +
                   " system=" + (ps != null) +
                   (ps != null ? " playing=" + ps.isPlaying + " alive=" + ps.particleCount +
                                 " active=" + ps.gameObject.activeInHierarchy : "") +
                   " emitted=" + e._emitted + " enabled=" + e.enabled + Sample(e);
        }

        /// <summary>
        /// Appends the first edge's first point in world space, up to three live particles, and the
        /// renderer's material, shader and render mode.
        /// </summary>
        private static string Sample(BloodEdge e)
        {
            if (e._dripSystem == null || e._bits.Count == 0 || e._bits[0].Key == null) return "";
            // The three-slot buffer caps how many particles GetParticles copies out.
            var ps = new ParticleSystem.Particle[3];
            int n = e._dripSystem.GetParticles(ps);
            string s = " bit0=" + e._bits[0].Key.TransformPoint(e._bits[0].Value[0]).ToString("F2");
            for (int i = 0; i < n; i++)
                s += " p" + i + "=" + ps[i].position.ToString("F2") + " size=" +
                     ps[i].GetCurrentSize(e._dripSystem).ToString("0.000") + " col=" +
                     ps[i].GetCurrentColor(e._dripSystem);
            ParticleSystemRenderer r = e._dripSystem.GetComponent<ParticleSystemRenderer>();
            return s + " mat=" + (r != null && r.sharedMaterial != null ? r.sharedMaterial.name + "/" + r.sharedMaterial.shader.name : "none") +
                   " mode=" + (r != null ? r.renderMode.ToString() : "");
        }

        // Each drop leaves from a random point of a random edge, placed in world
        // space, at a rate that grows with the number of edges.
        private void EmitDrips()
        {
            // Recorded before the early return, so DripDebug can still report an instance whose
            // build made no drips.
            _last = this;
            if (_dripSystem == null || _bits.Count == 0) return;
            // The rate grows with the edge count. Two edges add 6 drops per second of frame time.
            _dripDebt += Time.deltaTime * DripsPerSecond * _bits.Count;
            // A long frame releases several drops at once. A 0.5 s frame with two edges adds 3 to
            // the debt, so three drops leave.
            while (_dripDebt >= 1f)
            {
                _dripDebt -= 1f;
                KeyValuePair<Transform, Vector3[]> bit = _bits[UnityEngine.Random.Range(0, _bits.Count)];
                // An edge whose transform was destroyed, or that has no points, still uses up its
                // share of the debt.
                if (bit.Key == null || bit.Value.Length == 0) continue;
                var ep = new ParticleSystem.EmitParams
                {
                    position = bit.Key.TransformPoint(bit.Value[UnityEngine.Random.Range(0, bit.Value.Length)]),
                    velocity = new Vector3(0f, -0.05f, 0f),
                    startSize = UnityEngine.Random.Range(0.03f, 0.045f),
                    startLifetime = UnityEngine.Random.Range(0.6f, 0.9f),
                    applyShapeToPosition = false,
                };
                // One drop per pass, counted for DripDebug.
                _dripSystem.Emit(ep, 1);
                _emitted++;
            }
        }

        // Writes the held item's readable mesh vertices to a CSV file.
        public static string DumpHeld()
        {
            // Writes into the BepInEx config folder. The file is named after the held object with
            // "(Clone)" stripped, or "none".
            return DumpHeld(Path.Combine(BepInEx.Paths.ConfigPath, "vwc_mesh_dump_" +
                (HeldItem(Player.m_localPlayer) != null ? HeldItem(Player.m_localPlayer).name.Replace("(Clone)", "") : "none") + ".csv"));
        }

        public static string DumpHeld(string path)
        {
            // The local player's right-hand object is used whatever player the component follows.
            GameObject item = HeldItem(Player.m_localPlayer);
            if (item == null) return "no item";
            var sb = new StringBuilder();
            foreach (Renderer r in Renderers(item))
            {
                // Only MeshFilter meshes that can be read are dumped.
                var mf = r.GetComponent<MeshFilter>();
                Mesh mesh = mf != null ? mf.sharedMesh : null;
                // Skinned renderers have no MeshFilter, so they always land here too.
                if (mesh == null || !mesh.isReadable)
                {
                    sb.AppendLine("# " + r.name + " unreadable or skinned");
                    continue;
                }
                // Each renderer gets a header line with its name and the x of its lossy scale,
                // then one line per vertex. Format "R" round-trips, so the values parse back
                // exactly.
                sb.AppendLine("# " + r.name + " lossy " + r.transform.lossyScale.x.ToString());
                foreach (Vector3 v in mesh.vertices)
                    sb.AppendLine(v.x.ToString("R") + "," + v.y.ToString("R") + "," + v.z.ToString("R"));
            }
            // Replaces any existing file at the path.
            File.WriteAllText(path, sb.ToString());
            return "wrote " + path;
        }

        // m_rightItemInstance is private in this build.
        private static GameObject HeldItem(Player player)
        {
            // A missing VisEquipment and any reflection failure both give null, which Rebuild
            // reports as no axe held.
            VisEquipment eq = player != null ? player.GetComponent<VisEquipment>() : null;
            if (eq == null) return null;
            try { return Traverse.Create(eq).Field("m_rightItemInstance").GetValue<GameObject>(); }
            catch (Exception) { return null; }
        }

        // The local player is checked through the current weapon; a peer's held
        // item is resolved from the right item hash through the item database.
        private static bool HoldsAxe(Player player)
        {
            // Assumes a non-null player; the local player's weapon data is passed straight to the
            // axe check.
            if (player == Player.m_localPlayer) return ClassCombatManager.IsAxeWeapon(player.GetCurrentWeapon());
            GameObject prefab;
            try
            {
                // A hash of zero means nothing in the right hand, which gives no prefab and so
                // false.
                int hash = Traverse.Create(player.GetComponent<VisEquipment>()).Field("m_currentRightItemHash").GetValue<int>();
                prefab = hash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            }
            catch (Exception) { return false; }
            // The axe check runs on the prefab's item data, not on the peer's live item.
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null && ClassCombatManager.IsAxeWeapon(drop.m_itemData);
        }

        private static List<Renderer> Renderers(GameObject item)
        {
            var rs = new List<Renderer>();
            // Collects renderers from the item and all its children.
            Renderer[] all = item.GetComponentsInChildren<Renderer>();
            for (int i = 0; i < all.Length; i++)
            {
                // Skip disabled renderers and our own ClassFx objects.
                if (!all[i].enabled || all[i].name.StartsWith("ClassFx")) continue;
                // Only mesh and skinned renderers carry a usable mesh.
                if (all[i] is MeshRenderer || all[i] is SkinnedMeshRenderer) rs.Add(all[i]);
            }

            return rs;
        }

        /// <summary>
        /// Chooses a path per renderer. A readable static mesh becomes one strip in the renderer's
        /// own space, with triangles. A readable skinned mesh is split by bone, without triangles.
        /// An unreadable skinned mesh is baked. Anything else is reported and skipped.
        /// </summary>
        private void AddFor(Renderer renderer, List<string> report)
        {
            var skinned = renderer as SkinnedMeshRenderer;
            Mesh mesh = skinned != null ? skinned.sharedMesh :
                renderer.GetComponent<MeshFilter>() != null ? renderer.GetComponent<MeshFilter>().sharedMesh : null;
            if (mesh == null) { report.Add(renderer.name + ": no mesh"); return; }

            // Unreadable skinned meshes are baked instead.
            if (!mesh.isReadable)
            {
                if (skinned != null) AddBaked(skinned, report);
                else report.Add(renderer.name + ": mesh not readable");
                return;
            }

            Vector3[] v = mesh.vertices;
            if (v.Length == 0) { report.Add(renderer.name + ": empty mesh"); return; }
            // Static meshes keep their index buffer, so AddStrip can take the rasterised outline
            // path.
            if (skinned == null) { AddStrip(renderer.transform, v, mesh.triangles, renderer.name, report); return; }

            // Readable skinned meshes are split per bone, in bind-pose space.
            BoneWeight[] bw = mesh.boneWeights;
            Matrix4x4[] bp = mesh.bindposes;
            Transform[] bones = skinned.bones;
            if (bw.Length != v.Length || bones == null || bones.Length == 0)
            { report.Add(renderer.name + ": no bone weights"); return; }
            // Vertices are grouped by their first bone index. The bind pose moves mesh space into
            // that bone's space, so the strip can be parented straight to the bone.
            var perBone = new Dictionary<int, List<Vector3>>();
            for (int i = 0; i < v.Length; i++)
            {
                int b = bw[i].boneIndex0;
                // Indices outside the bones or bind poses, and destroyed bones, are dropped
                // silently.
                if (b < 0 || b >= bones.Length || b >= bp.Length || bones[b] == null) continue;
                List<Vector3> held;
                if (!perBone.TryGetValue(b, out held)) { held = new List<Vector3>(); perBone[b] = held; }
                held.Add(bp[b].MultiplyPoint3x4(v[i]));
            }
            foreach (var kv in perBone)
            {
                // Groups under 24 vertices are skipped. Triangles are passed as null because the
                // per-bone lists no longer match the original indices, so AddStrip falls back to
                // the convex hull.
                if (kv.Value.Count >= 24)
                    AddStrip(bones[kv.Key], kv.Value.ToArray(), null,
                        renderer.name + "@" + bones[kv.Key].name, report);
            }
        }

        // Bakes the skinned mesh and splits it between the two hands; with the
        // hands too close together it asks for a retry instead.
        private void AddBaked(SkinnedMeshRenderer skinned, List<string> report)
        {
            Mesh baked = null;
            try
            {
                var vq = skinned.GetComponentInParent<VisEquipment>();
                var right = vq != null ? vq.m_rightHand : null;
                var left = vq != null ? vq.m_leftHand : null;
                // No right hand means nothing to parent to; the same message as an empty bake is
                // reused.
                if (right == null) { report.Add(skinned.name + ": bake empty or no hands"); return; }
                // With no left hand the distance test is skipped and everything goes to the right
                // hand.
                if (left != null && (right.position - left.position).magnitude < DualHandsApart)
                {
                    report.Add(skinned.name + ": hands together, waiting");
                    _retry = true;
                    return;
                }
                baked = new Mesh();
                // Baked with scale applied. The frame chosen below decides whether the renderer's
                // scale is applied again.
                skinned.BakeMesh(baked, true);
                Vector3[] v = baked.vertices;
                if (v.Length == 0) { report.Add(skinned.name + ": bake empty or no hands"); return; }

                // Keep the frame whose world extent best matches the renderer's bounds.
                Matrix4x4 world = Matrix4x4.TRS(skinned.transform.position, skinned.transform.rotation, Vector3.one);
                // Compares the world extent of the baked vertices under the full local-to-world
                // matrix with the extent under position and rotation only. If the bake already
                // carries a 0.01 scale, applying localToWorld again would shrink it to 1 percent,
                // and the TRS frame matches the bounds instead.
                Matrix4x4 local = skinned.transform.localToWorldMatrix;
                float extent = skinned.bounds.size.magnitude;
                Matrix4x4 m = Mathf.Abs(WorldSize(v, local) - extent) < Mathf.Abs(WorldSize(v, world) - extent)
                    ? local : world;
                int[] tris = baked.triangles;
                // Each vertex gets the root label of its connected piece; the labels are just
                // vertex indices, not a count.
                int[] patch = Pieces(v.Length, tris);
                var sums = new Dictionary<int, Vector3>();
                var counts = new Dictionary<int, int>();
                var mv = new Vector3[v.Length];
                for (int i = 0; i < v.Length; i++)
                {
                    mv[i] = m.MultiplyPoint3x4(v[i]);
                    // TryGetValue leaves the zero vector or zero on a first sighting, so sums and
                    // counts start from nothing.
                    Vector3 sum; sums.TryGetValue(patch[i], out sum);
                    sums[patch[i]] = sum + mv[i];
                    int n; counts.TryGetValue(patch[i], out n);
                    counts[patch[i]] = n + 1;
                }
                // A piece belongs to the left hand when its centre is nearer the
                // left hand than the right.
                var leftPatch = new Dictionary<int, bool>();
                foreach (var kv in sums)
                {
                    Vector3 c = kv.Value / counts[kv.Key];
                    // With no left hand, every piece goes right.
                    leftPatch[kv.Key] = left != null && (c - left.position).sqrMagnitude < (c - right.position).sqrMagnitude;
                }
                var rv = new List<Vector3>(); var lv = new List<Vector3>();
                int[] remap = new int[v.Length];
                bool[] fromLeft = new bool[v.Length];
                for (int i = 0; i < v.Length; i++)
                {
                    fromLeft[i] = leftPatch[patch[i]];
                    // Only pieces flagged left reach this branch, and that needs a left hand, so
                    // left is non-null here. remap gives the vertex's index in its hand's list.
                    if (fromLeft[i]) { remap[i] = lv.Count; lv.Add(left.InverseTransformPoint(mv[i])); }
                    else { remap[i] = rv.Count; rv.Add(right.InverseTransformPoint(mv[i])); }
                }
                var rt = new List<int>(); var lt = new List<int>();
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    // A triangle goes by its first vertex. Its three vertices share one piece, so
                    // all three indices land in the same list.
                    List<int> dest = fromLeft[tris[i]] ? lt : rt;
                    dest.Add(remap[tris[i]]); dest.Add(remap[tris[i + 1]]); dest.Add(remap[tris[i + 2]]);
                }
                // World bounds of the baked vertices, used only for the report below.
                Bounds bb = new Bounds(mv[0], Vector3.zero);
                foreach (Vector3 x in mv) bb.Encapsulate(x);
                report.Add("baked world " + bb.min.ToString("F2") + ".." + bb.max.ToString("F2") +
                           " right " + right.position.ToString("F2") + " (" + right.name + ") left " +
                           (left != null ? left.position.ToString("F2") + " (" + left.name + ")" : "none") +
                           " renderer " + skinned.transform.position.ToString("F2") +
                           " scale " + skinned.transform.lossyScale.ToString("F3") +
                           " rootBone " + (skinned.rootBone != null ? skinned.rootBone.name : "none"));
                report.Add("split right " + rv.Count + " left " + lv.Count + " of " + v.Length);
                // Each half needs 24 vertices, the same minimum as the per-bone path.
                if (rv.Count >= 24) AddStrip(right, rv.ToArray(), rt.ToArray(), skinned.name + "@right", report);
                if (left != null && lv.Count >= 24) AddStrip(left, lv.ToArray(), lt.ToArray(), skinned.name + "@left", report);
            }
            catch (Exception ex) { report.Add(skinned.name + ": bake failed " + ex.Message); }
            finally { if (baked != null) Destroy(baked); }
        }

        // Connected pieces of the mesh by shared vertices: union-find over the
        // index buffer.
        private static int[] Pieces(int vertexCount, int[] triangles)
        {
            int[] parent = new int[vertexCount];
            for (int i = 0; i < vertexCount; i++) parent[i] = i;
            // Each triangle joins its second and third vertex to its first, so all three end in
            // one set.
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Union(parent, triangles[i], triangles[i + 1]);
                Union(parent, triangles[i], triangles[i + 2]);
            }
            int[] roots = new int[vertexCount];
            for (int i = 0; i < vertexCount; i++) roots[i] = Find(parent, i);
            return roots;
        }

        private static int Find(int[] parent, int i)
        {
            // Path halving: each step points the node at its grandparent, shortening later
            // searches.
            while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; }
            return i;
        }

        private static void Union(int[] parent, int a, int b)
        {
            int ra = Find(parent, a), rb = Find(parent, b);
            // No rank is kept; the first root is simply hung under the second.
            if (ra != rb) parent[ra] = rb;
        }

        /// <summary>
        /// Length of the diagonal of the transformed vertices' axis-aligned box. The first vertex
        /// seeds the box, so the array must not be empty.
        /// </summary>
        internal static float WorldSize(Vector3[] vertices, Matrix4x4 m)
        {
            Bounds b = new Bounds(m.MultiplyPoint3x4(vertices[0]), Vector3.zero);
            foreach (Vector3 x in vertices) b.Encapsulate(m.MultiplyPoint3x4(x));
            return b.size.magnitude;
        }

        private void AddStrip(Transform parent, Vector3[] local, int[] tris, string label, List<string> report)
        {
            var bounds = new Bounds(local[0], Vector3.zero);
            foreach (Vector3 p in local) bounds.Encapsulate(p);
            Vector3 s = bounds.size;
            // The long axis is the largest extent, with ties going to x, then y. A size of (0.1,
            // 0.8, 0.3) picks y.
            int length = s.x >= s.y && s.x >= s.z ? 0 : (s.y >= s.z ? 1 : 2);
            float start = bounds.min[length];
            // The floor keeps the band fractions below meaningful on a flat mesh.
            float run = Mathf.Max(s[length], 1e-5f);

            // The head sits at whichever end of the long axis spreads wider.
            float outer = Spread(local, length, start, start + run * 0.3f);
            float inner = Spread(local, length, start + run * 0.7f, start + run);
            // When the last 30 percent spreads at least as wide as the first, the head is at the
            // far end. The core then covers 55 to 100 percent and the band that sets haftCentre
            // covers 0 to 40. Otherwise the core is 0 to 45 percent and that band is 60 to 100.
            bool outView = inner >= outer;
            float coreFrom = outView ? start + run * 0.55f : start;
            float coreTo = outView ? start + run : start + run * DualHandsApart;
            float earFrom = outView ? start : start + run * 0.6f;
            float earTo = outView ? start + run * 0.4f : start + run;
            Vector3 haftCentre = Centre(local, length, earFrom, earTo);
            int head = -1;
            float edgeness = 0f;
            // Among core vertices, the cross axis on which some vertex lies furthest from the haft
            // centre becomes the head axis, and that distance becomes edgeness. A blade reaching
            // 0.2 along z but only 0.03 along x picks z.
            for (int axis = 0; axis < 3; axis++)
            {
                if (axis == length) continue;
                foreach (Vector3 p in local)
                    if (p[length] >= coreFrom && p[length] <= coreTo && Mathf.Abs(p[axis] - haftCentre[axis]) > edgeness)
                    { edgeness = Mathf.Abs(p[axis] - haftCentre[axis]); head = axis; }
            }
            if (head < 0 || edgeness <= 1e-5f) { report.Add(label + ": no head found"); return; }

            // The axis indices sum to 3, so this is the one left over: the blade's thickness.
            int haft = 3 - length - head;
            float haftAcross = haftCentre[head];
            var head3 = new List<Vector3>();
            var haft2 = new List<Vector2>();
            foreach (Vector3 p in local)
                if (p[length] >= coreFrom && p[length] <= coreTo)
                {
                    head3.Add(p);
                    // Side-view point: x runs along the length, y is the offset across from the
                    // haft centre, positive on one side and negative on the other.
                    haft2.Add(new Vector2(p[length], p[head] - haftAcross));
                }

            // The hull is only used when there are no triangles or the outline fails.
            List<Vector2> curve = Hull(haft2);

            List<Vector2> fill = tris != null && tris.Length >= 3
                ? Outline(local, tris, length, head, haftAcross, coreFrom, coreTo) : null;

            // One strip per side of the haft that the head reaches far enough.
            foreach (float side in new[] { 1f, -1f })
            {
                float farSide = 0f;
                foreach (Vector2 p in haft2) farSide = Mathf.Max(farSide, p.y * side);
                // A side is skipped unless its furthest point reaches 60 percent of edgeness. With
                // edgeness 0.2 and a back reaching only 0.1, below 0.12, a single-bit axe gets one
                // strip.
                if (farSide < edgeness * 0.6f) continue;
                // Edge points must lie at least 30 percent of this side's reach out from the haft.
                List<Vector2> edge = fill != null ? OutlineRun(fill, side, farSide * 0.3f) : BitRun(curve, side, farSide * 0.3f);
                if (edge.Count < 2) { report.Add(label + (side > 0f ? "+" : "-") + ": no bit outline"); continue; }
                // The step is 3.5 percent of the reach, so a 0.2 reach gives points about 0.007
                // apart.
                List<Vector2> edgeLine = Resample(edge, farSide * 0.035f);
                BuildStrip(parent, edgeLine, head3, local, tris, length, head, haft, haftAcross, side, farSide, label + (side > 0f ? "+" : "-"), report);
            }
        }

        // The head's side outline: triangles rasterised on a grid, closed by a
        // dilate and erode, traced, smoothed twice and turned counter-clockwise.
        private static List<Vector2> Outline(Vector3[] local, int[] tris, int axisL, int axisP, float haftP, float headFrom, float headTo)
        {
            float minP = float.MaxValue, maxP = float.MinValue;
            foreach (Vector3 p in local)
                if (p[axisL] >= headFrom && p[axisL] <= headTo)
                {
                    minP = Mathf.Min(minP, p[axisP] - haftP);
                    maxP = Mathf.Max(maxP, p[axisP] - haftP);
                }
            // Null when no head vertex spreads across the haft, which sends the caller to the
            // hull.
            if (minP >= maxP) return null;

            float spanL = headTo - headFrom, spanP = maxP - minP;
            // About 92 cells across the longer span, plus a margin of two or more cells on every
            // side. Spans of 0.46 by 0.23 give a 0.005 cell and a 97 by 51 grid. The margin keeps
            // the dilate and erode from reaching the border.
            float cell = Mathf.Max(spanL, spanP) / 92f;
            float originL = headFrom - cell * 2f, originP = minP - cell * 2f;
            int w = Mathf.CeilToInt(spanL / cell) + 5, h = Mathf.CeilToInt(spanP / cell) + 5;
            var grid = new bool[w, h];
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                var a = new Vector2(local[tris[t]][axisL], local[tris[t]][axisP] - haftP);
                var b = new Vector2(local[tris[t + 1]][axisL], local[tris[t + 1]][axisP] - haftP);
                var c = new Vector2(local[tris[t + 2]][axisL], local[tris[t + 2]][axisP] - haftP);
                // Twice the signed area of the triangle; near-degenerate triangles are skipped.
                float det = (b.y - c.y) * (a.x - c.x) + (c.x - b.x) * (a.y - c.y);
                if (Mathf.Abs(det) < 1e-14f) continue;
                int x0 = Mathf.Max(0, Mathf.FloorToInt((Mathf.Min(a.x, Mathf.Min(b.x, c.x)) - originL) / cell));
                int x1 = Mathf.Min(w - 1, Mathf.CeilToInt((Mathf.Max(a.x, Mathf.Max(b.x, c.x)) - originL) / cell));
                int y0 = Mathf.Max(0, Mathf.FloorToInt((Mathf.Min(a.y, Mathf.Min(b.y, c.y)) - originP) / cell));
                int y1 = Mathf.Min(h - 1, Mathf.CeilToInt((Mathf.Max(a.y, Mathf.Max(b.y, c.y)) - originP) / cell));
                for (int x = x0; x <= x1; x++)
                {
                    float px = originL + (x + 0.5f) * cell;
                    // Cells outside the head band along the length stay empty, even where a
                    // triangle crosses them.
                    if (px < headFrom || px > headTo) continue;
                    for (int y = y0; y <= y1; y++)
                    {
                        float py = originP + (y + 0.5f) * cell;
                        // Barycentric weights. The -0.02 tolerance fills cells just outside each
                        // edge, closing hairline gaps between neighbouring triangles.
                        float u = ((b.y - c.y) * (px - c.x) + (c.x - b.x) * (py - c.y)) / det;
                        float v = ((c.y - a.y) * (px - c.x) + (a.x - c.x) * (py - c.y)) / det;
                        if (u >= -0.02f && v >= -0.02f && 1f - u - v >= -0.02f) grid[x, y] = true;
                    }
                }
            }
            // A closing pass: the dilate seals one-cell gaps and pinholes, then the erode pulls
            // the outer border back. The erode counts off-grid cells as empty.
            grid = Erode(Dilate(grid, w, h), w, h);

            int startX = -1, startY = -1;
            // Columns are scanned left to right and each column bottom up, so the first hit is the
            // lowest cell of the leftmost column, which lies on the boundary.
            for (int x = 0; x < w && startX < 0; x++)
                for (int y = 0; y < h; y++)
                    if (grid[x, y]) { startX = x; startY = y; break; }
            if (startX < 0) return null;

            // Eight neighbours, counterclockwise from +x with y up.
            int[] dx = { 1, 1, 0, -1, -1, -1, 0, 1 };
            int[] dy = { 0, 1, 1, 1, 0, -1, -1, -1 };
            var trace = new List<Vector2Int>();
            // The first step assumes a downward move. The guard caps the walk at four steps per
            // grid cell.
            int cx = startX, cy = startY, dir = 6, guard = w * h * 4;
            do
            {
                trace.Add(new Vector2Int(cx, cy));
                bool moved = false;
                for (int k = 0; k < 8; k++)
                {
                    // Each search starts two directions clockwise of the last move and sweeps
                    // counterclockwise, so the trace follows the boundary.
                    int nd = (dir + 6 + k) % 8;
                    int nx = cx + dx[nd], ny = cy + dy[nd];
                    if (nx >= 0 && ny >= 0 && nx < w && ny < h && grid[nx, ny])
                    { cx = nx; cy = ny; dir = nd; moved = true; break; }
                }
                // Stops back at the start cell, or at once for a lone cell with no neighbours.
                if (!moved || (cx == startX && cy == startY)) break;
            } while (--guard > 0);
            if (trace.Count < 8) return null;

            var loop = new List<Vector2>();
            foreach (Vector2Int cellPos in trace)
                loop.Add(new Vector2(originL + (cellPos.x + 0.5f) * cell, originP + (cellPos.y + 0.5f) * cell));
            for (int pass = 0; pass < 2; pass++)
            {
                var smoothed = new List<Vector2>(loop.Count);
                for (int i = 0; i < loop.Count; i++)
                {
                    Vector2 sum = Vector2.zero;
                    // A five-point average that wraps around the closed loop; two passes round off
                    // the grid's stair steps.
                    for (int j = -2; j <= 2; j++) sum += loop[(i + j + loop.Count) % loop.Count];
                    smoothed.Add(sum / 5f);
                }
                loop = smoothed;
            }
            // Shoelace sum: positive means counterclockwise. The loop is reversed otherwise, so
            // OutlineRun's normal always points outward.
            float area = 0f;
            for (int i = 0; i < loop.Count; i++)
            {
                Vector2 p = loop[i], q = loop[(i + 1) % loop.Count];
                area += p.x * q.y - q.x * p.y;
            }
            if (area < 0f) loop.Reverse();
            return loop;
        }

        /// <summary>
        /// A cell is set when any of its 3 by 3 neighbours is set.
        /// </summary>
        private static bool[,] Dilate(bool[,] src, int w, int h)
        {
            var dst = new bool[w, h];
            for (int x = 0; x < w; x++)
                for (int y = 0; y < h; y++)
                {
                    bool any = false;
                    for (int ox = -1; ox <= 1 && !any; ox++)
                        for (int oy = -1; oy <= 1 && !any; oy++)
                        {
                            int nx = x + ox, ny = y + oy;
                            any = nx >= 0 && ny >= 0 && nx < w && ny < h && src[nx, ny];
                        }
                    dst[x, y] = any;
                }
            return dst;
        }

        /// <summary>
        /// A cell survives only when all nine of its 3 by 3 cells are set inside the grid.
        /// </summary>
        private static bool[,] Erode(bool[,] src, int w, int h)
        {
            var dst = new bool[w, h];
            for (int x = 0; x < w; x++)
                for (int y = 0; y < h; y++)
                {
                    bool all = true;
                    for (int ox = -1; ox <= 1 && all; ox++)
                        for (int oy = -1; oy <= 1 && all; oy++)
                        {
                            int nx = x + ox, ny = y + oy;
                            all = nx >= 0 && ny >= 0 && nx < w && ny < h && src[nx, ny];
                        }
                    dst[x, y] = all;
                }
            return dst;
        }

        // The longest run of the outline that reaches far enough out on this
        // side and faces that way.
        private static List<Vector2> OutlineRun(List<Vector2> loop, float side, float minReach)
        {
            int n = loop.Count;
            var keep = new bool[n];
            for (int i = 0; i < n; i++)
            {
                Vector2 tangent = loop[(i + 1) % n] - loop[(i + n - 1) % n];
                // On a counterclockwise loop, turning the tangent clockwise points out of the
                // shape.
                Vector2 outward = new Vector2(tangent.y, -tangent.x).normalized;
                // Kept points lie far enough out on this side, and their outward normal leans no
                // more than about 110 degrees away from that side.
                keep[i] = loop[i].y * side >= minReach && outward.y * side >= -0.35f;
            }
            var best = new List<Vector2>();
            for (int i = 0; i < n; i++)
            {
                // A run starts only at a kept point whose predecessor is not kept; the loop wraps,
                // so a run may cross the loop's end.
                if (!keep[i] || keep[(i + n - 1) % n]) continue;
                var run = new List<Vector2>();
                // The count check stops a run from wrapping past the full loop.
                for (int j = i; run.Count < n && keep[j % n]; j++) run.Add(loop[j % n]);
                if (run.Count > best.Count) best = run;
            }
            return best;
        }

        /// <summary>
        /// Monotone chain over points sorted by x, then y. Collinear points are dropped by the
        /// &lt;= test, and the result is counterclockwise without a repeated end point.
        /// </summary>
        private static List<Vector2> Hull(List<Vector2> points)
        {
            var sorted = new List<Vector2>(points);
            sorted.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
            var lower = new List<Vector2>();
            var upper = new List<Vector2>();
            foreach (Vector2 p in sorted)
            {
                while (lower.Count >= 2 && Cross(lower[lower.Count - 2], lower[lower.Count - 1], p) <= 0f)
                    lower.RemoveAt(lower.Count - 1);
                lower.Add(p);
            }
            for (int i = sorted.Count - 1; i >= 0; i--)
            {
                Vector2 p = sorted[i];
                while (upper.Count >= 2 && Cross(upper[upper.Count - 2], upper[upper.Count - 1], p) <= 0f)
                    upper.RemoveAt(upper.Count - 1);
                upper.Add(p);
            }
            lower.RemoveAt(lower.Count - 1);
            upper.RemoveAt(upper.Count - 1);
            lower.AddRange(upper);
            return lower;
        }

        /// <summary>
        /// Z of (a - o) x (b - o); positive for a left turn at a.
        /// </summary>
        private static float Cross(Vector2 o, Vector2 a, Vector2 b)
        {
            return (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
        }

        // The longest run of the hull that reaches far enough out on this side.
        private static List<Vector2> BitRun(List<Vector2> hull, float side, float minReach)
        {
            int n = hull.Count;
            var best = new List<Vector2>();
            bool all = true;
            for (int i = 0; i < n; i++) all &= hull[i].y * side >= minReach;
            // A hull lying wholly past the threshold is returned whole.
            if (all) return new List<Vector2>(hull);
            for (int i = 0; i < n; i++)
            {
                bool here = hull[i].y * side >= minReach;
                bool before = hull[(i + n - 1) % n].y * side >= minReach;
                if (!here || before) continue;
                var run = new List<Vector2>();
                for (int j = i; run.Count < n && hull[j % n].y * side >= minReach; j++) run.Add(hull[j % n]);
                if (run.Count > best.Count) best = run;
            }
            return best;
        }

        /// <summary>
        /// Keeps every original point and adds evenly spaced ones, so no gap exceeds the step. A
        /// 0.1 gap with a 0.035 step gets n = 3, adding points at thirds.
        /// </summary>
        private static List<Vector2> Resample(List<Vector2> line, float step)
        {
            var result = new List<Vector2> { line[0] };
            for (int i = 1; i < line.Count; i++)
            {
                Vector2 a = line[i - 1], b = line[i];
                int n = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / Mathf.Max(step, 1e-6f)));
                for (int k = 1; k <= n; k++) result.Add(Vector2.Lerp(a, b, (float)k / n));
            }
            return result;
        }

        // The blade's thickness (min, max, middle) at a point of the side view:
        // from the triangles when the point is on them, else from nearby vertices.
        private static Vector3 Surface(Vector3[] local, int[] tris, List<Vector3> head, int axisL, int axisP, int axisT, float haftP, Vector2 at, float radius)
        {
            Vector3 hit;
            if (!OnBlade(local, tris, axisL, axisP, axisT, haftP, at, out hit))
                return Thickness(head, axisL, axisP, axisT, haftP, at, radius);
            return hit;
        }

        private static SideView Projected(Vector3[] local, int[] tris, int axisL, int axisP, int axisT)
        {
            // Cache key: the two array references plus the axis triple. A new array with the same
            // contents still rebuilds the cache.
            int axes = axisL * 9 + axisP * 3 + axisT;
            if (_proj != null && local == _projLocal && tris == _projTris && axes == _projAxes) return _proj;
            // Nine floats per triangle: three (length, across) corners, then the three thickness
            // values.
            var flat = new float[tris.Length / 3 * 9];
            for (int t = 0, f = 0; t + 2 < tris.Length; t += 3, f += 9)
            {
                Vector3 a = local[tris[t]], b = local[tris[t + 1]], c = local[tris[t + 2]];
                flat[f] = a[axisL]; flat[f + 1] = a[axisP];
                flat[f + 2] = b[axisL]; flat[f + 3] = b[axisP];
                flat[f + 4] = c[axisL]; flat[f + 5] = c[axisP];
                flat[f + 6] = a[axisT]; flat[f + 7] = b[axisT]; flat[f + 8] = c[axisT];
            }
            _projLocal = local;
            _projTris = tris;
            _projAxes = axes;
            _proj = new SideView(flat);
            return _proj;
        }

        private static void ReleaseProjection()
        {
            _projLocal = null;
            _projTris = null;
            _projAxes = -1;
            _proj = null;
        }

        private static bool OnBlade(Vector3[] local, int[] tris, int axisL, int axisP, int axisT, float haftP, Vector2 at, out Vector3 hit)
        {
            hit = Vector3.zero;
            if (tris == null || tris.Length < 3) return false;
            float lo, hi;
            // The side-view y was measured from the haft, so haftP is added back before the
            // raw-coordinate lookup.
            if (!Projected(local, tris, axisL, axisP, axisT).Depth(at.x, at.y + haftP, out lo, out hi)) return false;
            // The Vector3 packs the thickness range as (low, high, middle).
            hit = new Vector3(lo, hi, (lo + hi) * 0.5f);
            return true;
        }

        // Thickness from head vertices within a radius, widened up to three times.
        private static Vector3 Thickness(List<Vector3> head, int axisL, int axisP, int axisT, float haftP, Vector2 at, float radius)
        {
            float lo = float.MaxValue, hi = float.MinValue;
            float r = radius;
            // The radius doubles per try, from r to 8r, and stops as soon as any vertex falls
            // inside.
            for (int tries = 0; tries < 4 && lo > hi; tries++, r *= 2f)
            {
                foreach (Vector3 p in head)
                {
                    float dl = p[axisL] - at.x;
                    float dp = p[axisP] - haftP - at.y;
                    if (dl * dl + dp * dp <= r * r)
                    {
                        lo = Mathf.Min(lo, p[axisT]);
                        hi = Mathf.Max(hi, p[axisT]);
                    }
                }
            }
            // With no vertex found even at 8r, the thickness collapses to zero.
            if (lo > hi) lo = hi = 0f;
            return new Vector3(lo, hi, (lo + hi) * 0.5f);
        }

        /// <summary>
        /// Each curve point makes a column of nine vertices that wraps over the edge. Vertices 0 to
        /// 3 lie on the high face from the full offset in toward the edge, 4 sits on the edge at
        /// mid thickness, and 5 to 8 mirror 3 to 0 on the low face.
        /// </summary>
        private void BuildStrip(Transform parent, List<Vector2> curve, List<Vector3> head, Vector3[] local, int[] tris, int axisL, int axisP, int axisT, float haftP, float side, float reach, string label, List<string> report)
        {
            float[] inset = { 1f, 0.66f, 0.33f, 0f };
            int nn = curve.Count;

            var normal = new Vector2[nn];
            var apart = new float[nn];
            float drawn = 0f;
            // The offset base is 45 percent of the reach. The floor lift, minimum offset and
            // thickness search radius are 1.2, 2 and 12 percent of it.
            float outward = reach * DualHandsApart;
            float floorT = reach * 0.012f;
            float capT = reach * 0.02f;
            float finR = reach * 0.12f;
            for (int i = 1; i < nn; i++) drawn += Vector2.Distance(curve[i - 1], curve[i]);
            float drift = 0f;
            for (int i = 0; i < nn; i++)
            {
                if (i > 0) drift += Vector2.Distance(curve[i - 1], curve[i]);
                // Central difference, clamped at the two ends of the curve.
                Vector2 tangent = curve[Mathf.Min(i + 1, nn - 1)] - curve[Mathf.Max(i - 1, 0)];
                Vector2 nrm = new Vector2(-tangent.y, tangent.x).normalized;
                Vector3 tipV;
                bool aHit = tris != null && OnBlade(local, tris, axisL, axisP, axisT, haftP, curve[i] + nrm * reach * 0.06f, out tipV);
                bool bHit = tris != null && OnBlade(local, tris, axisL, axisP, axisT, haftP, curve[i] - nrm * reach * 0.06f, out tipV);
                // When both probes hit or both miss, the normal is turned to face the haft side.
                if (aHit != bHit ? bHit : nrm.y * side > 0f) nrm = -nrm; // whichever probe landed on the blade wins

                float t = drawn > 0f ? drift / drawn : 0f;
                // The ramp runs from sin(0.12 pi), about 0.37, at the ends to 1 mid-edge. With
                // reach 0.2 the offset goes from about 0.059 at the ends to 0.09 in the middle.
                float ramp = Mathf.Sin(Mathf.Lerp(0.12f, 0.88f, t) * Mathf.PI);
                // The offset swells mid-edge and shrinks until both it and its
                // half land on the blade.
                float o = outward * (DualHandsApart + 0.55f * ramp);
                {
                    Vector3 sv;
                    // Up to eight shrinks by 0.75, stopping early once the offset falls to twice
                    // the minimum. If no offset passes, it ends near 10 percent of its start.
                    // Without triangles it is left unshrunk.
                    for (int k = 0; k < 8 && tris != null && o > capT * 2f;
                         o *= 0.75f, k++)
                    {
                        if (!OnBlade(local, tris, axisL, axisP, axisT, haftP, curve[i] + nrm * o, out sv)) continue;
                        if (!OnBlade(local, tris, axisL, axisP, axisT, haftP, curve[i] + nrm * o * 0.5f, out sv)) continue;
                        break;
                    }
                }
                normal[i] = nrm;
                apart[i] = o;
            }

            // Average the offsets over neighbours so the strip runs smoothly.
            var smooth = new float[nn];
            for (int i = 0; i < nn; i++)
            {
                float sum = 0f; int count = 0;
                for (int j = Mathf.Max(0, i - 3); j <= Mathf.Min(nn - 1, i + 3); j++) { sum += apart[j]; count++; }
                // The window is three neighbours each way, and each value may grow at most 15
                // percent above its own.
                smooth[i] = Mathf.Min(apart[i] * 1.15f, sum / count);
            }

            // Texture repeats along the strip, at least one. A 0.3 edge with reach 0.2 gives 0.3 /
            // 0.09, about 3.3 repeats.
            float width = Mathf.Max(1f, drawn / (reach * DualHandsApart));
            var verts = new Vector3[nn * 9];
            var uvs = new Vector2[verts.Length];
            var colors = new Color[verts.Length];
            float run = 0f;
            for (int i = 0; i < nn; i++)
            {
                if (i > 0) run += Vector2.Distance(curve[i - 1], curve[i]);
                Vector2 d = curve[i];
                float reachHere = smooth[i];

                // Sampled just inside the edge, at the minimum offset; its middle thickness places
                // the edge vertex.
                Vector3 surface = Surface(local, tris, head, axisL, axisP, axisT, haftP, d + normal[i] * capT, finR);
                for (int k = 0; k < 4; k++)
                {
                    float across = Mathf.Max(capT, reachHere * inset[k]);
                    Vector2 o = d + normal[i] * across;
                    Vector3 s = Surface(local, tris, head, axisL, axisP, axisT, haftP, o, finR);
                    // V is 1 at the full offset and 0.06 nearest the edge; the edge vertex gets 0.
                    // The texture is opaque at low V and breaks into drops higher up.
                    float fade = Mathf.Max(0.06f, inset[k]);
                    int inner = k, outer = 8 - k;
                    verts[i * 9 + inner] = Point(o, s.y + floorT, axisL, axisP, axisT, haftP);
                    // The high face sits just above the blade's top surface and the low face just
                    // below its bottom, each lifted by the floor offset.
                    verts[i * 9 + outer] = Point(o, s.x - floorT, axisL, axisP, axisT, haftP);
                    uvs[i * 9 + inner] = new Vector2(run / drawn * width, fade);
                    // The low face is shifted 0.37 in U so both faces do not show the same
                    // pattern.
                    uvs[i * 9 + outer] = new Vector2(run / drawn * width + 0.37f, fade);
                }

                verts[i * 9 + 4] = Point(d, surface.z, axisL, axisP, axisT, haftP);

                uvs[i * 9 + 4] = new Vector2(run / drawn * width, 0f);
                for (int key = 0; key < 9; key++)
                    colors[i * 9 + key] = Color.white;
            }

            // Two triangles per quad, in both windings.
            var triangles = new List<int>();
            // Eight quads join each pair of neighbouring columns. Both windings are emitted so
            // each face shows whichever way the blade is turned.
            for (int i = 0; i < nn - 1; i++)
                for (int k = 0; k < 8; k++)
                {
                    int o = i * 9 + k, on = o + 9;
                    triangles.AddRange(new[] { o, on, o + 1, o + 1, on, on + 1 });
                    triangles.AddRange(new[] { o, o + 1, on, o + 1, on + 1, on });
                }

            Material material = BloodMaterial();
            // Without a material the strip is skipped before any mesh is made, and no drip edge is
            // added.
            if (material == null) { report.Add(label + ": no material"); return; }
            var mesh = new Mesh { name = "ClassFx_blood_edge" };
            // Tracked first so Clear destroys the mesh with the strip.
            _meshes.Add(mesh);
            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.colors = colors;
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();

            var go = new GameObject("ClassFx_blood_edge");
            // No world-position keeping, so vertices in the parent's space land on the blade.
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            _strips.Add(go);
            // Drip points are the strip's middle line, in the parent's space.
            var pts = new Vector3[nn];
            // Vertex 4 of each column is the edge itself, so drops leave from the blade's edge.
            for (int i = 0; i < nn; i++) pts[i] = verts[i * 9 + 4];
            _bits.Add(new KeyValuePair<Transform, Vector3[]>(parent, pts));
            // Length is reported in metres by scaling the side-view length with the parent's x
            // lossy scale.
            report.Add(label + ": bit " + nn + " pts, " + (run * parent.lossyScale.x).ToString("0.000") + " m long");
        }

        /// <summary>
        /// Rebuilds a point in the mesh's space from side-view coordinates and a thickness value,
        /// adding the haft offset back.
        /// </summary>
        private static Vector3 Point(Vector2 flat, float across, int axisL, int axisP, int axisT, float haftP)
        {
            Vector3 p = Vector3.zero;
            p[axisL] = flat.x; p[axisP] = flat.y + haftP; p[axisT] = across;
            return p;
        }

        /// <summary>
        /// Diagonal of the band's cross-section, with the long axis zeroed; 0 when no vertex falls
        /// in the band.
        /// </summary>
        private static float Spread(Vector3[] local, int axisL, float from, float to)
        {
            bool found = false;
            Bounds b = default(Bounds);
            foreach (Vector3 p in local)
            {
                if (p[axisL] < from || p[axisL] > to) continue;
                if (!found) { b = new Bounds(p, Vector3.zero); found = true; }
                else b.Encapsulate(p);
            }
            if (!found) return 0f;
            Vector3 s = b.size;
            s[axisL] = 0f;
            return s.magnitude;
        }

        /// <summary>
        /// Mean of the band's vertices; the zero vector when the band is empty.
        /// </summary>
        private static Vector3 Centre(Vector3[] local, int axisL, float from, float to)
        {
            Vector3 sum = Vector3.zero;
            int n = 0;
            foreach (Vector3 p in local)
                if (p[axisL] >= from && p[axisL] <= to) { sum += p; n++; }
            return n > 0 ? sum / n : Vector3.zero;
        }

        // Built once and reused for every axe.
        private static Material BloodMaterial()
        {
            // A missing donor is not cached, so the next build tries again.
            if (_material != null) return _material;
            Material donor = FxAssets.Mat("__blood_edge", false, 1f);
            if (donor == null) return null;
            Texture2D tex = BloodTexture();
            // Copies the donor material and swaps in the generated texture.
            _material = new Material(donor) { name = "ClassFx_blood_edge", mainTexture = tex };
            return _material;
        }

        private static Texture2D BloodTexture()
        {
            // U repeats along the strip and V is clamped across it, so the pattern tiles
            // lengthwise only.
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = "ClassFx_blood_edge_tex" };
            tex.wrapModeU = TextureWrapMode.Repeat; tex.wrapModeV = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;

            // A fixed seed gives the same pattern every time the texture is built.
            var rnd = new System.Random(7);
            var bins = new Vector3[Bins]; // (angle, height0..1, radius)
            for (int i = 0; i < bins.Length; i++)
            {
                float ki = (float)rnd.NextDouble();
                // Each drop holds (U position, V height, radius). Squaring the random value skews
                // radii toward the small end of 0.012 to 0.062.
                bins[i] = new Vector3((float)rnd.NextDouble(), 0.32f + (float)rnd.NextDouble() * 0.55f, 0.012f + ki * ki * 0.05f);
            }
            var signALL = new Vector3[3];
            for (int s = 0; s < signALL.Length; s++)
                signALL[s] = new Vector3((float)rnd.NextDouble(), 0.45f + (float)rnd.NextDouble() * 0.35f, 0.01f + (float)rnd.NextDouble() * 0.008f);

            const float Glow = 0.35f;
            // Three periodic noise rows of 4, 11 and 29 cells. Each wraps at U = 1, so the
            // repeated texture has no seam.
            float[] broad = Lattice(4, 1), small = Lattice(11, 2), fine = Lattice(29, 3);
            var ink = new Color(0.55f, 0.02f, 0.03f);
            var deep = new Color(0.22f, 0f, 0.01f);
            var rim = new Color(0.9f, 0.35f, 0.32f);
            for (int y = 0; y < 128; y++)
            {
                float r = (y + 0.5f) / 128f;
                for (int x = 0; x < 128; x++)
                {
                    float la = (x + 0.5f) / 128f;
                    // Height of the wavy edge, between 0.2 and at most 0.43. Alpha is 1 below n -
                    // 0.035 and 0 above n + 0.01.
                    float n = 0.2f + 0.13f * Noise(broad, la) + 0.07f * Noise(small, la) + 0.03f * Noise(fine, la);
                    float alpha = 1f - Smooth(n - 0.035f, n + 0.01f, r);

                    // A band up to 0.08 below the edge is pulled toward the deep colour, weighted
                    // by glow.
                    float glow = r < n ? Glow * Smooth(n - 0.08f, n, r) : 0f;

                    // Round drops below the wavy edge.
                    foreach (Vector3 b in bins)
                    {
                        // Distance to the drop's centre over its radius, with U wrapped so drops
                        // cross the seam.
                        float mm = UnityEngine.Mathf.Sqrt(Sq(WrapDist(la, b.x)) + Sq(r - b.y)) / b.z;
                        if (mm < 1.15f)
                        {
                            // Opaque inside 0.85 of the radius, fading out by 1.05.
                            float c = 1f - Smooth(0.85f, 1.05f, mm);
                            alpha = Mathf.Max(alpha, c);
                            glow = Mathf.Max(glow, Smooth(0.55f, 0.95f, mm) * c);
                        }
                    }

                    // A few longer runs, each ending in a drop.
                    foreach (Vector3 b in signALL)
                    {
                        float dist = WrapDist(la, b.x);
                        float reach = b.z;
                        if (r <= b.y)
                        {
                            // The run narrows with V, by 40 percent at the far side, and fades
                            // over its outer 40 percent.
                            float band = reach * (1f - 0.4f * r);
                            alpha = Mathf.Max(alpha, 1f - Smooth(band * 0.6f, band, dist));
                        }
                        // The run ends in a drop 2.2 times its half-width.
                        float mm = UnityEngine.Mathf.Sqrt(Sq(dist) + Sq(r - b.y)) / (reach * 2.2f);
                        if (mm < 1.1f)
                        {
                            float c = 1f - Smooth(0.8f, 1f, mm);
                            alpha = Mathf.Max(alpha, c);
                            glow = Mathf.Max(glow, Smooth(0.5f, 0.95f, mm) * c);
                        }
                    }
                    // Red darkens as V increases.
                    var c0 = new Color(ink.r - 0.2f * r, ink.g, ink.b);
                    c0 = Color.Lerp(c0, deep, glow);

                    // A lighter hint near the root of the strip.
                    c0 = Color.Lerp(c0, rim, Mathf.Exp(-Sq((r - 0.07f) / 0.035f)) * 0.35f);
                    // Alpha tops out at 0.92, so even the thickest blood stays slightly
                    // translucent.
                    c0.a = 0.92f * alpha;
                    tex.SetPixel(x, y, c0);
                }
            }
            // Pushes the pixels set above into the texture.
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Seeded per call, so each row is the same on every build.
        /// </summary>
        private static float[] Lattice(int period, int seed)
        {
            var rnd = new System.Random(seed);
            var lat = new float[period];
            for (int i = 0; i < period; i++) lat[i] = (float)rnd.NextDouble();
            return lat;
        }

        /// <summary>
        /// Periodic value noise with smoothstep blending. With 4 cells and u = 0.5, f = 2, so i =
        /// 2, t = 0, and the result is lattice[2].
        /// </summary>
        private static float Noise(float[] lattice, float u)
        {
            int n = lattice.Length;
            float f = u * n;
            int i = ((int)Mathf.Floor(f) % n + n) % n;
            float t = f - Mathf.Floor(f);
            // Smoothstep makes the slope zero at each lattice point, so the edge has no kinks.
            t = t * t * (3f - 2f * t);
            return Mathf.Lerp(lattice[i], lattice[(i + 1) % n], t);
        }

        private static float Smooth(float a, float b, float x) { float t = Mathf.Clamp01((x - a) / (b - a)); return t * t * (3f - 2f * t); }
        private static float Sq(float x) { return x * x; }
        /// <summary>
        /// Distance on a unit circle: 0.95 and 0.05 are 0.1 apart.
        /// </summary>
        private static float WrapDist(float a, float b) { float d = Mathf.Abs(a - b); return Mathf.Min(d, 1f - d); }

        /// <summary>
        /// Also drops the drip system, which stops EmitDrips until a build adds another. The shared
        /// static material is kept.
        /// </summary>
        private void Clear()
        {
            foreach (var s in _strips) if (s != null) Destroy(s);
            foreach (var m in _meshes) if (m != null) Destroy(m);
            foreach (var d in _drips) if (d != null) Destroy(d);
            _strips.Clear(); _meshes.Clear(); _drips.Clear(); _bits.Clear();
            _dripSystem = null;
        }

        /// <summary>
        /// Strips parented to bones or hands are not children of this object, so they are destroyed
        /// here explicitly.
        /// </summary>
        private void OnDestroy() { Clear(); }
    }
}
