using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimClassObelisk.Marks
{
    /// <summary>
    /// Lets players push a kept body. A player near the body who walks into one of its
    /// parts wakes it and pushes it; the heavier the body, the smaller the share of the
    /// player's speed it is allowed to move at, and the local player is slowed to match.
    /// Bodies can also be knocked by forces.
    /// </summary>
    internal sealed class BodyPush : MonoBehaviour
    {
        // The share of speed the heaviest bodies keep, and how much velocity a unit of knock force gives.
        internal static float HeaviestShare = 0.55f, KnockPerForce = 0.25f;

        private KeptBody _body;
        /// <summary>
        /// A share of 1 lets the body move at full speed until it has been weighed.
        /// </summary>
        private float _weight = -1f, _share = 1f;   // -1 until measured

        /// <summary>The body's weight once measured, -1 until then.</summary>
        public float Weight { get { return _weight; } }

        /// <summary>Puts the behaviour on a kept body.</summary>
        public static void Add(KeptBody body)
        {
            BodyPush push = body.gameObject.AddComponent<BodyPush>();
            push._body = body;
        }

        private float _pushSpeed, _knocked;   // the speed of the current push, and the last knock
        private float _until = -1f;           // the push is active until this moment
        /// <summary>
        /// This starts far enough back that the first knock is never taken as landing together with
        /// an earlier one.
        /// </summary>
        private float _knockedAt = -10f;      // when the last knock landed
        private Vector3 _direction;           // the direction of the local player's push

        // The bounds of all the body's shapes, measured while it rests.
        private Bounds _union;
        private bool _unionReady, _unionAny;
        /// <summary>
        /// The flag is shared by every body, so the warning is logged once in all.
        /// </summary>
        private static bool _failed;

        // The solid colliders of each part, read once.
        private readonly Dictionary<Rigidbody, Collider[]> _shapes = new Dictionary<Rigidbody, Collider[]>();

        /// <summary>
        /// Up to 300 the share is 1, and at 31512 or more it is HeaviestShare.
        /// </summary>
        private const float Light = 300f, Heavy = 31512f;   // weights between which the share falls off
        private const float HoldOn = 0.15f;
        private const float ContactGap = 0.25f, ProbeUp = 0.4f, ProbeHeight = 0.9f, Toward = 0.3f;
        private const float MostKnock = 7f;
        private const float LookFrom = 12f;
        private const float KnockSpread = 0.7f;
        private const float KnockLift = 0.15f;
        private const float KnockTogether = 0.1f;
        private const float AwakeAfter = 0.5f;
        private const float LocalWalking = 0.1f;
        private const float OthersWalking = 0.3f;
        private const float LeastPartKg = 1f;
        private const float LeastAcross = 0.05f;

        internal void Release()
        {
        }

        /// <summary>Knocks a body with a force at a point: the struck part gets an impulse
        /// there, the other parts a share of it as a velocity change. Knocks landing close
        /// together only add what exceeds the previous one.</summary>
        public static void Knock(KeptBody body, Collider collider, Vector3 point, Vector3 direction, float force)
        {
            // Ooze bodies, zero or negative force and a direction of almost no length are ignored.
            if (body == null || body.IsOoze || force <= 0f || direction.sqrMagnitude < 1e-6f) return;
            BodyPush weight = body.GetComponent<BodyPush>();
            // The body is weighed first so its share is known before the force is scaled.
            if (weight != null && weight.Weight < 0f) weight.Weigh();
            Vector3 flat = new Vector3(direction.x, 0f, direction.z);
            // Across is the part of the direction that lies along the ground: a hit straight down
            // gives about 0 and is dropped.
            float across = flat.magnitude / direction.magnitude;
            if (across < LeastAcross) return;
            // For example, force 20 gives 20 × 0.25 × share 1 = 5, under the cap of 7; with across
            // 0.4 the clamp gives 0.8, so the push is 4. Across of 0.5 or more keeps the full
            // push.
            float push = Mathf.Min(MostKnock, force * KnockPerForce * (weight != null ? weight._share : 1f))
                         * Mathf.Clamp01(across * 2f);
            // A small lift is added so the body rises a little off the ground, not just slides.
            Vector3 f = flat.normalized + Vector3.up * KnockLift;

            if (weight != null)
            {
                // Within 0.1 s of the last knock, only the excess is applied: a knock of 5
                // followed by one of 6 adds 1. The record keeps the larger of the two.
                float already = Time.time - weight._knockedAt < KnockTogether ? weight._knocked : 0f;
                weight._knockedAt = Time.time;
                weight._knocked = Mathf.Max(already, push);
                push -= already;
            }
            if (push <= 0f) return;
            // A resting body is woken before any force is applied.
            if (body.Resting) body.WakeSolid();
            body.HoldAwake(Time.time + AwakeAfter);
            Rigidbody hit = collider != null ? collider.attachedRigidbody : null;
            foreach (Rigidbody part in body.Parts)
            {
                if (part == null || part.isKinematic) continue;
                // Multiplying by mass makes the impulse change the struck part's speed by about
                // the push. The other parts get 0.7 of it directly as a change of speed.
                if (part == hit) part.AddForceAtPosition(f * (push * part.mass), point, ForceMode.Impulse);
                else part.AddForce(f * (push * KnockSpread), ForceMode.VelocityChange);
            }
        }

        private void Update()
        {
            try
            {
                if (_body == null || _body.IsOoze) return;
                // A body that is moving has its union bounds measured again once it rests.
                if (!_body.Resting) _unionReady = false;
                foreach (Player player in Player.GetAllPlayers())
                {
                    // Only the first player within 12 who is pushing drives the body this frame.
                    if (player == null || Vector3.Distance(player.transform.position, _body.Centre) > LookFrom || !Pushing(player)) continue;
                    if (_weight < 0f) Weigh();
                    if (_body.Resting) _body.WakeSolid();
                    _body.HoldAwake(Time.time + AwakeAfter);
                    _pushSpeed = Intended(player);
                    if (player != Player.m_localPlayer)
                    {
                        Vector3 velocity = player.GetVelocity();
                        velocity.y = 0f;
                        // A remote player's velocity has already been slowed to the share, so
                        // dividing by the share gives back their own speed. Seen at 2 with share
                        // 0.5, the push speed is 4, and FixedUpdate caps at 2.
                        _pushSpeed = velocity.magnitude / Mathf.Max(0.001f, _share);
                    }
                    // The push lapses 0.15 s after the last contact.
                    _until = Time.time + HoldOn;
                    if (player == Player.m_localPlayer && _share < 1f)
                        PushHold.Hold(_direction = Flat(player.GetMoveDir()), _share, Time.time + HoldOn);
                    break;
                }
            }
            catch (Exception e)
            {
                if (!_failed)
                {
                    _failed = true;
                    Jotunn.Logger.LogWarning("[Marks] a body could not be pushed: " + e.Message);
                }
            }
        }

        /// <summary>While pushed, no part moves faster across the ground than the pusher's
        /// speed times the body's share.</summary>
        private void FixedUpdate()
        {
            // Bodies with a share of 1 are never capped.
            if (_body == null || Time.time > _until || _share >= 1f) return;
            float most = _pushSpeed * _share;
            foreach (Rigidbody part in _body.Parts)
            {
                if (part == null || part.isKinematic) continue;
                Vector3 velocity = part.linearVelocity;
                Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
                // Only the speed across the ground is capped; falling speed is left alone.
                if (flat.magnitude > most)
                {
                    flat = flat.normalized * most;
                    part.linearVelocity = new Vector3(flat.x, velocity.y, flat.z);
                }
            }
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.zero;
        }

        /// <summary>The speed the player moves at by their own choice.</summary>
        private static float Intended(Player player)
        {
            if (player.IsCrouching()) return player.m_crouchSpeed;
            if (player.IsRunning()) return player.m_runSpeed;
            if (player.IsWalking()) return player.m_walkSpeed;
            return player.m_speed;
        }

        /// <summary>True when the player is moving and touches a part of the body ahead of them.</summary>
        private bool Pushing(Player player)
        {
            bool local = player == Player.m_localPlayer;
            Vector3 wants = local ? player.GetMoveDir() : player.GetVelocity();
            wants.y = 0f;
            // The local player is judged by move input, others by velocity, with a higher
            // threshold of 0.3.
            if (wants.magnitude < (local ? LocalWalking : OthersWalking)) return false;
            wants.Normalize();
            CapsuleCollider capsule = player.GetCollider();
            float radius = capsule != null ? capsule.radius * Mathf.Abs(player.transform.lossyScale.x) : 0.5f;
            Vector3 probe = player.transform.position + Vector3.up * ProbeUp;
            float reach = radius + ContactGap + ProbeHeight;
            // For a resting body, the single union box rejects far players before any part is
            // checked; 0.001 is added to the reach as a margin.
            if (_body.Resting)
            {
                if (!_unionReady) MeasureUnion();
                float within = reach + 0.001f;
                if (!_unionAny || _union.SqrDistance(probe) > within * within) return false;
            }
            foreach (Rigidbody part in _body.Parts)
            {
                if (part == null) continue;
                foreach (Collider shape in Shapes(part))
                {
                    // The cheap bounds test comes before ClosestPoint.
                    if (shape.bounds.SqrDistance(probe) > reach * reach) continue;
                    Vector3 closest = shape.ClosestPoint(probe);
                    Vector3 gap = closest - probe;
                    gap.y = 0f;
                    if (Mathf.Abs(closest.y - probe.y) > ProbeHeight || gap.magnitude - radius > ContactGap) continue;
                    // A probe inside a shape always counts; otherwise the part must lie within
                    // about 72° of the way the player is moving.
                    if (gap.sqrMagnitude < 0.0001f || Vector3.Dot(wants, gap.normalized) >= Toward) return true;
                }
            }
            return false;
        }

        private void MeasureUnion()
        {
            _unionAny = false;
            foreach (Rigidbody part in _body.Parts)
            {
                if (part == null) continue;
                foreach (Collider shape in Shapes(part))
                {
                    // The first shape seeds the bounds, because encapsulating into an empty Bounds
                    // would pull in the origin.
                    if (!_unionAny)
                    {
                        _union = shape.bounds;
                        _unionAny = true;
                    }
                    else _union.Encapsulate(shape.bounds);
                }
            }
            _unionReady = true;
        }

        private Collider[] Shapes(Rigidbody part)
        {
            Collider[] shapes;
            // Each part's solid colliders are read once and cached; trigger colliders are left
            // out.
            if (!_shapes.TryGetValue(part, out shapes))
            {
                List<Collider> solid = new List<Collider>();
                foreach (Collider shape in part.GetComponents<Collider>())
                    if (shape != null && !shape.isTrigger) solid.Add(shape);
                shapes = solid.ToArray();
                _shapes[part] = shapes;
            }
            return shapes;
        }

        /// <summary>Measures the body's weight from its parts' shapes and works out the share of speed it keeps.</summary>
        private void Weigh()
        {
            float total = 0f;
            foreach (Rigidbody part in _body.Parts)
                if (part != null) total += Mathf.Max(LeastPartKg, BodyWeight.Kg(Volume(part)));
            _weight = total;
            // For example, 3000 kg gives log(10)/log(105.04) ≈ 0.495, so the share is 1 − 0.45 ×
            // 0.495 ≈ 0.78.
            _share = BodyRules.HeavyScale(total, Light, Heavy, HeaviestShare);
        }

        private float Volume(Rigidbody part)
        {
            float volume = 0f;
            Vector3 scale = part.transform.lossyScale;
            scale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            foreach (Collider shape in Shapes(part))
            {
                CapsuleCollider capsule = shape as CapsuleCollider;
                SphereCollider sphere = shape as SphereCollider;
                BoxCollider box = shape as BoxCollider;
                if (capsule != null)
                {
                    int axis = capsule.direction;
                    // The capsule's radius is scaled by the larger of the two axes across it, and
                    // its height by the scale along its own axis.
                    float across = Mathf.Max(scale[(axis + 1) % 3], scale[(axis + 2) % 3]);
                    volume += BodyWeight.Capsule(capsule.radius * across, capsule.height * scale[axis]);
                }
                else if (sphere != null)
                    volume += BodyWeight.Sphere(sphere.radius * Mathf.Max(scale.x, Mathf.Max(scale.y, scale.z)));
                else if (box != null)
                    volume += BodyWeight.Box(box.size.x * scale.x, box.size.y * scale.y, box.size.z * scale.z);
            }
            // Colliders other than capsules, spheres and boxes add no volume.
            return volume;
        }

    }

    /// <summary>
    /// Slows the local player while they push a heavy body: the part of their velocity
    /// along the push direction is cut down to the body's share.
    /// </summary>
    [HarmonyPatch]
    internal static class PushHold
    {
        private static Vector3 _direction;
        private static float _share = 1f;
        private static float _until = -1f;

        private static readonly AccessTools.FieldRef<Character, Rigidbody> BodyOf =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

        /// <summary>Holds the local player to a share of their speed along a direction until a moment.</summary>
        public static void Hold(Vector3 direction, float share, float until)
        {
            // A zero direction leaves the current hold in place.
            if (direction == Vector3.zero) return;
            _direction = direction;
            _share = Mathf.Clamp01(share);
            _until = until;
        }

        [HarmonyPatch(typeof(Character), "UpdateWalking")]
        [HarmonyPostfix]
        private static void Character_UpdateWalking_Postfix(Character __instance)
        {
            if (Time.time > _until || __instance != Player.m_localPlayer) return;
            Rigidbody body = BodyOf(__instance);
            if (body == null) return;
            Vector3 velocity = body.linearVelocity;
            float along = Vector3.Dot(velocity, _direction);
            // Only forward motion along the push is cut; sideways motion and moving away are
            // untouched. With 4 along and share 0.6, 1.6 is taken off, leaving 2.4.
            if (along > 0f) body.linearVelocity = velocity - _direction * (along * (1f - _share));
        }
    }

    /// <summary>
    /// Helps the local player step up onto a kept body they walk into, and caps how fast
    /// they rise while touching one, lower once they are on top of it.
    /// </summary>
    [HarmonyPatch]
    internal static class BodyStep
    {
        // The most the player may rise per second beside a body, and on top of it.
        internal static float MostRise = 4f, MostRiseOnTop = 0.5f;

        private const float OnTop = 0.05f;
        private const float StepUp = 0.75f;
        private const float ClimbSpeed = 3.5f;
        private const float Ahead = 0.2f, Walking = 0.1f;
        private const float JumpSpeed = 3f, After = 0.35f;
        private const float JumpGrace = 0.6f;
        private const float LookFrom = 4f;
        private const float Skin = 0.1f;

        /// <summary>
        /// The top is kept from the last touch so the cap still applies during the 0.35 s after
        /// contact.
        /// </summary>
        private static float _top;
        private static int _mask;
        private static float _touchedUntil = -1f;
        private static float _jumpedAt = -10f;

        private static readonly AccessTools.FieldRef<Character, Rigidbody> BodyOf =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

        // Buffer for the overlap query, so it allocates nothing.
        private static readonly Collider[] Near = new Collider[64];

        /// <summary>Remembers when the local player jumps, so the climb help stays out of a jump.</summary>
        [HarmonyPatch(typeof(Character), "Jump")]
        [HarmonyPostfix]
        private static void Character_Jump_Postfix(Character __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            Rigidbody body = BodyOf(__instance);
            // Only jumps with an upward speed over 3 are recorded.
            if (body != null && body.linearVelocity.y > JumpSpeed) _jumpedAt = Time.time;
        }

        /// <summary>
        /// While the local player touches a body: lifts them at climb speed when a body part
        /// ahead is within a step above their feet, and caps their upward speed.
        /// </summary>
        [HarmonyPatch(typeof(Character), "UpdateWalking")]
        [HarmonyPostfix]
        private static void Character_UpdateWalking_Postfix(Character __instance)
        {
            if (__instance != Player.m_localPlayer || KeptBody.All.Count == 0) return;
            // For 0.6 s after a jump no help is given, so the rise cap does not clip the jump.
            if (Time.time - _jumpedAt < JumpGrace) return;
            Rigidbody body = BodyOf(__instance);
            if (body == null) return;

            float top, step;
            if (Touches(__instance, out top, out step)) { _touchedUntil = Time.time + After; _top = top; }
            if (Time.time > _touchedUntil) return;

            float feet = __instance.transform.position.y;
            Vector3 velo = body.linearVelocity;
            // Step stays at float.MinValue when nothing lies ahead, which fails this test.
            // Otherwise the part must be more than 0.05 and at most 0.75 above the feet.
            if (step > feet + OnTop && step - feet <= StepUp && velo.y < ClimbSpeed)
                velo.y = ClimbSpeed;
            // Within 0.05 of the touched top the player counts as on top, and the lower cap
            // applies.
            float rise = feet >= _top - OnTop ? MostRiseOnTop : MostRise;
            velo.y = Mathf.Min(velo.y, rise);

            body.linearVelocity = velo;
        }

        /// <summary>True when the player's capsule overlaps a part of a kept body: top is the
        /// highest touched part's top, step the highest top of a part ahead of where they are
        /// walking.</summary>
        private static bool Touches(Character player, out float top, out float step)
        {
            top = float.MinValue;
            step = float.MinValue;

            Vector3 feet = player.transform.position;
            CapsuleCollider capsule = player.GetCollider();
            if (capsule == null) return false;
            if (_mask == 0) _mask = LayerMask.GetMask("Default");

            Vector3 scale = capsule.transform.lossyScale;
            float radius = capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            // Half is the distance from the capsule's centre to the centres of its end spheres,
            // never negative.
            float half = Mathf.Max(0f, capsule.height * Mathf.Abs(scale.y) * 0.5f - radius);
            Vector3 centre = capsule.transform.TransformPoint(capsule.center);
            // Only the first 64 overlaps fit in the buffer; any more are not seen.
            int count = UnityEngine.Physics.OverlapCapsuleNonAlloc(
                centre - Vector3.up * half,
                centre + Vector3.up * half,
                radius + Skin, Near, _mask, QueryTriggerInteraction.Ignore);

            Vector3 wants = player.GetMoveDir();
            wants.y = 0f;
            bool walking = wants.sqrMagnitude > Walking * Walking;
            bool any = false;

            for (int i = 0; i < count; i++)
            {
                Rigidbody on = Near[i] != null ? Near[i].attachedRigidbody : null;
                KeptBody piled = on != null ? on.GetComponentInParent<KeptBody>() : null;
                if (piled == null || piled.IsOoze) continue;

                any = true;
                float underTop = Near[i].bounds.max.y;
                top = Mathf.Max(top, underTop);

                Vector3 gap = Near[i].ClosestPoint(centre) - feet;
                gap.y = 0f;
                // A part the player stands inside counts as ahead.
                if (walking && (gap.sqrMagnitude < 0.0001f || Vector3.Dot(wants.normalized, gap.normalized) >= Ahead))
                    step = Mathf.Max(step, underTop);
            }
            if (!any) return false;

            IReadOnlyList<KeptBody> all = KeptBody.All;
            for (int i = 0; i < all.Count; i++)
            {
                KeptBody kept = all[i];
                // Besides an overlap, a kept body must have a part within 4 of the feet; otherwise
                // both outputs are reset.
                if (kept != null && !kept.IsOoze && kept.MayHavePartNear(feet, LookFrom)
                    && (kept.NearestPart(feet) - feet).sqrMagnitude < LookFrom * LookFrom)
                    return true;
            }
            top = float.MinValue;
            step = float.MinValue;
            return false;
        }
    }

    /// <summary>
    /// The plain rules about bodies, with no Unity in them.
    /// </summary>
    internal static class BodyRules
    {
        /// <summary>The indexes of the bodies to let go of once there are more than the limit:
        /// oldest first, ties broken by index.</summary>
        public static List<int> Overflow(IList<double> born, int limit)
        {
            var order = new List<int>(born.Count);
            for (int i = 0; i < born.Count; i++) order.Add(i);
            order.Sort(delegate(int a, int b)
            {
                // The oldest come first, with ties broken by index so the order is stable.
                int compare = born[a].CompareTo(born[b]);
                return compare != 0 ? compare : a.CompareTo(b);
            });

            // A negative limit counts as 0, which releases every body. With 5 bodies and a limit
            // of 3, the two oldest are released.
            int overflow = born.Count - (limit < 0 ? 0 : limit);
            return overflow > 0 ? order.GetRange(0, overflow) : new List<int>();
        }

        /// <summary>Whether every distance is beyond the limit. An empty list is not left behind.</summary>
        public static bool LeftBehind(IList<float> distances, float limit)
        {
            if (distances.Count == 0) return false;
            foreach (float distance in distances)
                if (distance <= limit) return false;
            return true;
        }

        /// <summary>The share of speed a body of the given weight keeps: 1 up to light, falling
        /// logarithmically to most at heavy and staying there beyond.</summary>
        public static float HeavyScale(float weight, float light, float heavy, float most)
        {
            // A weight at or below light, or a range where heavy is not above light, keeps full
            // speed.
            if (weight <= light || heavy <= light) return 1f;
            double toward = Math.Log(weight / light) / Math.Log(heavy / light);
            // Toward goes past 1 beyond heavy and is capped there, so the share never falls below
            // most.
            return 1f + (most - 1f) * (float)Math.Min(1.0, toward);
        }

        /// <summary>How long a toss over a flat distance takes at the fastest speed, never less than least.</summary>
        public static float TossTime(float flatDistance, float least, float fastest)
        {
            // A fastest of zero or less always gives least. For example, 10 at speed 5 takes 2,
            // unless least is larger.
            return fastest > 0f && flatDistance / fastest > least ? flatDistance / fastest : least;
        }
    }
}
