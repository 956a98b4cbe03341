// Brings a new body's parts out of the ground they were posed into, by the plain numbers of GroundLift.
using System.Collections.Generic;
using UnityEngine;

namespace ValheimClassObelisk.Marks
{
    internal static class OutOfGround
    {
        /// <summary>How far above the ground a part's lowest point is set.</summary>
        private const float Margin = 0.03f;
        /// <summary>The most a part or a body is lifted; anything deeper is left as it is.</summary>
        private const float MostLift = 1.5f;
        /// <summary>How far above and below a part the ground is looked for.</summary>
        private const float Reach = 2.5f;
        /// <summary>The whole body's turn is tried in these steps, up to the most, either way.</summary>
        private const float TurnStep = 15f;
        private const float MostTurn = 90f;

        private static readonly RaycastHit[] Hits = new RaycastHit[16];

        /// <summary>
        /// Lifts each part on its own so its lowest point clears the ground under it, in the
        /// order given (a part moved with its parent needs less). Returns how many were lifted.
        /// </summary>
        public static int Conform(IList<Rigidbody> parts)
        {
            int lifted = 0;
            var ground = new float[1];
            var bottom = new float[1];
            foreach (Rigidbody part in parts)
            {
                if (part == null) continue;
                bottom[0] = Bottom(part);
                ground[0] = GroundAt(part.position, bottom[0]);
                float lift = GroundLift.Whole(GroundLift.Need(ground, bottom, Margin), MostLift);
                if (lift <= 0f) continue;
                part.transform.position += Vector3.up * lift;
                part.position = part.transform.position;
                lifted++;
            }
            return lifted;
        }

        /// <summary>
        /// Turns the whole body about the upright through its root when that takes it clear of
        /// the ground (or at least halves the lift it needs), then lifts it by what is still
        /// needed.
        /// </summary>
        public static void LiftWhole(Transform root, Rigidbody[] bodies)
        {
            if (root == null || bodies == null || bodies.Length == 0) return;
            Vector3 pivot = root.position;
            var at = new List<Vector3>();
            var bottom = new List<float>();
            foreach (Rigidbody body in bodies)
            {
                if (body == null) continue;
                at.Add(body.position);
                bottom.Add(Bottom(body));
            }
            if (at.Count == 0) return;

            var ground = new float[at.Count];
            System.Func<float, float> needAt = angle =>
            {
                Quaternion turn = Quaternion.AngleAxis(angle, Vector3.up);
                for (int i = 0; i < at.Count; i++) ground[i] = GroundAt(pivot + turn * (at[i] - pivot), bottom[i]);
                return GroundLift.Need(ground, bottom, Margin);
            };
            float best = GroundLift.Turn(needAt, TurnStep, MostTurn);
            float lift = GroundLift.Whole(needAt(best), MostLift);
            // The pivot is the root itself, so the turn leaves its position where it is.
            if (best != 0f) root.rotation = Quaternion.AngleAxis(best, Vector3.up) * root.rotation;
            if (lift > 0f) root.position += Vector3.up * lift;
            foreach (Rigidbody body in bodies)
                if (body != null) body.position = body.transform.position;
        }

        // The lowest point of the part's own solid colliders, else its position.
        private static float Bottom(Rigidbody part)
        {
            float low = float.MaxValue;
            foreach (Collider collider in part.GetComponents<Collider>())
                if (collider != null && collider.enabled && !collider.isTrigger) low = Mathf.Min(low, collider.bounds.min.y);
            return low < float.MaxValue ? low : part.position.y;
        }

        // The height of the first ground surface from above at the point, NaN where there is
        // none within reach. Anything carried by a rigidbody (a body's own parts) is no ground.
        private static float GroundAt(Vector3 point, float bottom)
        {
            Vector3 from = new Vector3(point.x, Mathf.Max(point.y, bottom) + Reach, point.z);
            int n = Physics.RaycastNonAlloc(from, Vector3.down, Hits, Reach * 2f, LimpRig.OozeGroundMask, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue, height = float.NaN;
            for (int i = 0; i < n; i++)
            {
                if (Hits[i].collider == null || Hits[i].collider.attachedRigidbody != null) continue;
                if (Hits[i].distance < nearest)
                {
                    nearest = Hits[i].distance;
                    height = Hits[i].point.y;
                }
            }
            return height;
        }
    }
}
