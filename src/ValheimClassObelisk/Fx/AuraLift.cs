using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    /// <summary>
    /// The bookkeeping the five aura visuals share - one root, a timeout, the status that keeps
    /// it alive and where the body spots are built from.
    /// </summary>
    internal static class AuraLift
    {
        /// <summary>
        /// What every aura gets on top of its status's own length, so the visual is still
        /// there until the status is checked again.
        /// </summary>
        internal const float Outlast = 1f;

        /// <summary>Fit for the arms: the hands, the arms, the shoulders and the upper chest.</summary>
        public static bool OnArms(BodyAnchors.Anchor anchor)
        {
            // A missing bone gets an empty name, which matches none of the tests, so that anchor
            // is left out.
            string name = anchor.Bone != null ? anchor.Bone.name : string.Empty;
            // The tests are case-sensitive substrings, except Spine2, which must match exactly.
            return name.Contains("Arm") || name.Contains("Shoulder") || name.Contains("Hand") || name == "Spine2";
        }

        /// <summary>Fit for the legs: the legs and feet.</summary>
        public static bool OnLegs(BodyAnchors.Anchor anchor)
        {
            string name = anchor.Bone != null ? anchor.Bone.name : string.Empty;
            return name.Contains("Leg") || name.Contains("Foot");
        }

        /// <summary>
        /// A bone of the player's humanoid animator, or null when there is none.
        /// </summary>
        public static Transform Bone(Player player, HumanBodyBones bone)
        {
            Animator animator = player != null ? player.GetComponentInChildren<Animator>() : null;
            // Null for a rig that is not humanoid, and also when GetBoneTransform has no bone
            // mapped.
            return animator != null && animator.isHuman ? animator.GetBoneTransform(bone) : null;
        }

        /// <summary>
        /// The attachment, the spot manager on it and the count applied. The caller then
        /// adds its own streams to the returned manager.
        /// </summary>
        /// <param name="fits">An optional filter for which anchors the spots may use.</param>
        public static BodySpots Body(GameObject root, Player player, string kind, float seconds, string statusName, int spots, System.Predicate<BodyAnchors.Anchor> fits = null)
        {
            // For a 10 second status, the attachment lasts 11 seconds.
            FxAttachment attachment = FxAttachment.Create(player, kind, seconds + Outlast, 1, root);
            // No status means no one watching - the attachment's own timeout does it.
            if (!string.IsNullOrEmpty(statusName)) attachment.Watch(statusName.GetStableHashCode());
            return Spots(root, player, attachment, spots, fits);
        }

        /// <summary>
        /// Adds the spot manager to the root, or to a new child of it when the root already
        /// carries one.
        /// </summary>
        public static BodySpots Spots(GameObject root, Player player, FxAttachment attachment, int spots = 0, System.Predicate<BodyAnchors.Anchor> fits = null)
        {
            GameObject holder = root;
            // GetComponent would find the first manager, so a second one gets its own child
            // holder.
            if (root.GetComponent<BodySpots>() != null)
            {
                holder = new GameObject("ClassFx_spots");
                holder.transform.SetParent(root.transform, false);
            }
            BodySpots fx = BodySpots.Add(holder, player, attachment);
            // The filter goes on before the count, so the spots are laid with the filter in place.
            if (fits != null) fx.Only(fits);
            // A count of zero or less leaves the manager's own count.
            if (spots > 0) fx.SetSpotCount(spots, false);
            return fx;
        }

        public static BodySpots.Stream Stream(BodySpots fx, FxSpec spec, int most, float perSpot, float sizeMin, float sizeMax, float lifeMin, float lifeMax, Vector3 velocity, float push = 0.02f, float disc = 0.05f, float jitter = 0.04f, float outward = 0f, float lift = 0f)
        {
            BodySpots.Stream stream = fx.AddStream(spec, most);
            stream.PerSpot = perSpot;
            stream.SizeMin = sizeMin;
            stream.SizeMax = sizeMax;
            stream.LifeMin = lifeMin;
            stream.LifeMax = lifeMax;
            stream.Velocity = velocity;
            stream.Push = push;
            stream.Disc = disc;
            stream.Jitter = jitter;
            stream.Out = outward;
            stream.Lift = lift;
            return stream;
        }
    }
}
