// Stand-in for the engine's physics: colliders with real shapes (bounds, closest point, ray hits), rigidbodies and joints
// that hold their values, and scene queries answered from the enabled colliders that exist. Nothing is simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class PhysicsMaterial : Object { }

    public partial class Collider
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public LayerMask excludeLayers { get; set; }
        public int layerOverridePriority { get; set; }

        public Rigidbody attachedRigidbody => m_go?.GetComponentInParent<Rigidbody>(true);

        // The shape's nearest point to p in world space (p itself when inside).
        public Vector3 ClosestPoint(Vector3 p) => Shape()(p);

        // The nearest-point function with the transform worked out once.
        internal virtual Func<Vector3, Vector3> Shape()
        {
            Vector3 at = transform.position;
            return p => at;
        }

        // The shape's world-space axis-aligned box.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // Box corners of a local box, taken to world space, as an axis-aligned box.
        internal Bounds WorldBoxOf(Vector3 localCenter, Vector3 localSize)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 e = localSize * 0.5f;
            var b = new Bounds(m.MultiplyPoint3x4(localCenter - e), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(localCenter + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
            return b;
        }

        internal Func<Vector3, Vector3> LocalBoxShape(Vector3 localCenter, Vector3 localSize)
        {
            Matrix4x4 toWorld = transform.localToWorldMatrix;
            Matrix4x4 toLocal = toWorld.inverse;
            Vector3 e = localSize * 0.5f;
            return p =>
            {
                Vector3 local = toLocal.MultiplyPoint3x4(p) - localCenter;
                Vector3 c = new Vector3(Mathf.Clamp(local.x, -e.x, e.x), Mathf.Clamp(local.y, -e.y, e.y), Mathf.Clamp(local.z, -e.z, e.z));
                return c == local ? p : toWorld.MultiplyPoint3x4(c + localCenter);
            };
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Object.Alive(this) || !enabled || m_go == null || !m_go.activeInHierarchy) return false;
            Vector3 d = ray.direction;
            Vector3 o = ray.origin;
            if (d.sqrMagnitude < 1e-12f || !bounds.IntersectRay(ray, out float t) || t > maxDistance) return false;
            Func<Vector3, Vector3> closest = Shape();
            if (closest(o) == o) return false;
            // March along the ray by the distance to the shape; every shape here is convex.
            for (int i = 0; i < 200 && t <= maxDistance; i++)
            {
                Vector3 p = o + d * t;
                float gap = (closest(p) - p).magnitude;
                if (gap < 1e-4f)
                {
                    Vector3 outside = p - d * 1e-3f;
                    Vector3 n = (outside - closest(outside)).normalized;
                    hitInfo = new RaycastHit { point = p, normal = n.sqrMagnitude > 0f ? n : -d, distance = t, m_collider = this };
                    return true;
                }
                t += gap;
            }
            return false;
        }
    }

    public partial class BoxCollider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => WorldBoxOf(center, size);
        internal override Func<Vector3, Vector3> Shape() => LocalBoxShape(center, size);
    }

    public partial class SphereCollider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        Vector3 WorldCenter => transform.TransformPoint(center);

        float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
            }
        }

        public override Bounds bounds
        {
            get
            {
                float r = WorldRadius;
                return new Bounds(WorldCenter, new Vector3(r, r, r) * 2f);
            }
        }

        internal override Func<Vector3, Vector3> Shape()
        {
            Vector3 c = WorldCenter;
            float r = WorldRadius;
            return p =>
            {
                Vector3 d = p - c;
                return d.sqrMagnitude <= r * r ? p : c + d.normalized * r;
            };
        }
    }

    public partial class CapsuleCollider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // 0, 1, 2: the local x, y or z axis.
        public int direction { get; set; } = 1;

        // World end points of the inner segment and the world radius.
        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            float along = Mathf.Abs(s[direction]);
            float across = Mathf.Max(Mathf.Abs(s[(direction + 1) % 3]), Mathf.Abs(s[(direction + 2) % 3]));
            r = radius * across;
            float half = Mathf.Max(0f, height * along * 0.5f - r);
            Vector3 axis = Vector3.zero;
            axis[direction] = 1f;
            Vector3 c = transform.TransformPoint(center);
            Vector3 w = transform.TransformDirection(axis).normalized;
            a = c - w * half;
            b = c + w * half;
        }

        public override Bounds bounds
        {
            get
            {
                Segment(out Vector3 a, out Vector3 b, out float r);
                var box = new Bounds(a, Vector3.zero);
                box.Encapsulate(b);
                box.Expand(r * 2f);
                return box;
            }
        }

        internal override Func<Vector3, Vector3> Shape()
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return p =>
            {
                Vector3 on = Physics.ClosestOnSegment(p, a, b);
                Vector3 d = p - on;
                return d.sqrMagnitude <= r * r ? p : on + d.normalized * r;
            };
        }
    }

    public partial class MeshCollider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        // The mesh is taken as its bounding box.
        Bounds LocalBox => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);

        public override Bounds bounds => WorldBoxOf(LocalBox.center, LocalBox.size);
        internal override Func<Vector3, Vector3> Shape() => LocalBoxShape(LocalBox.center, LocalBox.size);
    }

    public partial class Rigidbody
    {
        bool m_sleeping;

        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxDepenetrationVelocity { get; set; } = float.PositiveInfinity;
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 centerOfMass { get; set; }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        /// <summary>
        /// The transform moves at once here, while Unity carries out MovePosition during the next
        /// physics step and interpolates when interpolation is on.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;

        // Forces change the held velocity at once; there is no integration of position.
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            m_sleeping = false;
            switch (mode)
            {
                case ForceMode.Force: linearVelocity += force / mass * Time.fixedDeltaTime; break;
                case ForceMode.Acceleration: linearVelocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: linearVelocity += force / mass; break;
                case ForceMode.VelocityChange: linearVelocity += force; break;
            }
        }

        /// <summary>
        /// The position is ignored, so only the linear velocity changes, while Unity also applies
        /// the torque that comes from the force's offset from the centre of mass.
        /// </summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) => AddForce(force, mode);

        /// <summary>
        /// The sleep flag changes only through these calls and AddForce, so a body here never falls
        /// asleep on its own, unlike Unity, which puts resting bodies to sleep below their sleep
        /// threshold.
        /// </summary>
        public void Sleep() => m_sleeping = true;
        public void WakeUp() => m_sleeping = false;
        public bool IsSleeping() => m_sleeping;
    }

    public partial struct SoftJointLimit
    {
        public float limit { get; set; }
    }

    public partial class Joint
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public bool enablePreprocessing { get; set; } = true;
    }

    public partial class CharacterJoint
    {
        public Vector3 swingAxis { get; set; } = Vector3.up;
        public bool enableProjection { get; set; }
        public SoftJointLimit lowTwistLimit { get; set; }
        public SoftJointLimit highTwistLimit { get; set; }
        public SoftJointLimit swing1Limit { get; set; }
        public SoftJointLimit swing2Limit { get; set; }
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = -1;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        static List<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers)
        {
            bool withTriggers = triggers == QueryTriggerInteraction.Collide
                || (triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var list = new List<Collider>();
            foreach (GameObject go in EngineLoop.LiveObjects())
            {
                if ((layerMask & (1 << go.layer)) == 0 || !go.activeInHierarchy) continue;
                foreach (Component c in go.m_components)
                    if (c is Collider col && col.enabled && (withTriggers || !col.isTrigger)) list.Add(col);
            }
            return list;
        }

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            var ray = new Ray(origin, direction);
            foreach (Collider c in Colliders(layerMask, triggers))
                if (c.Raycast(ray, out RaycastHit hit, maxDistance)) hits.Add(hit);
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool any = false;
            foreach (RaycastHit hit in Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (!any || hit.distance < hitInfo.distance)
                {
                    hitInfo = hit;
                    any = true;
                }
            return any;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapCapsule(position, position, radius, layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapCapsule(position, position, radius, layerMask, queryTriggerInteraction), results);

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapCapsule(point0, point1, radius, layerMask, queryTriggerInteraction), results);

        static int Fill(List<Collider> found, Collider[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        // A collider overlaps when its nearest point lies within radius of the segment a-b (alternating projections,
        // exact for the convex shapes here).
        static List<Collider> OverlapCapsule(Vector3 a, Vector3 b, float radius, int layerMask, QueryTriggerInteraction triggers)
        {
            var found = new List<Collider>();
            Bounds reach = new Bounds(a, Vector3.zero);
            reach.Encapsulate(b);
            reach.Expand(radius * 2f);
            foreach (Collider c in Colliders(layerMask, triggers))
            {
                if (!c.bounds.Intersects(reach)) continue;
                Func<Vector3, Vector3> closest = c.Shape();
                Vector3 s = (a + b) * 0.5f;
                for (int i = 0; i < 16; i++)
                {
                    Vector3 q = closest(s);
                    Vector3 next = ClosestOnSegment(q, a, b);
                    if ((q - ClosestOnSegment(q, a, b)).sqrMagnitude <= radius * radius) { found.Add(c); break; }
                    if ((next - s).sqrMagnitude < 1e-10f) break;
                    s = next;
                }
            }
            return found;
        }
    }
}
