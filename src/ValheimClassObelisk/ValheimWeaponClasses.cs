using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Experimental.Animations;
using UnityEngine.Playables;
using Object = UnityEngine.Object;

namespace ValheimClassObelisk
{
    // Bends the spine toward the look direction while a covered attack is running
    internal class AimLayer : MonoBehaviour
    {
        /// <summary>
        /// GetStableHashCode gives every peer the same key for this string; string.GetHashCode is
        /// not guaranteed to match across runtimes.
        /// </summary>
        private static readonly int ZdoKey = "vwc_aim".GetStableHashCode();
        private static readonly string[] SpineBones = { "Spine", "Spine1", "Spine2" };

        /// <summary>
        /// Slots follow SpineBones order, since the bone search stores each match at its index in
        /// that array.
        /// </summary>
        private readonly Transform[] spineTransforms = new Transform[3];
        internal static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");

        private Humanoid owner;
        private ZNetView nview;

        // The bend is applied by an animation job on the character animator, reading the
        // pose the game's animations already wrote and rotating the spine bones on top

        private Animator animator;
        private RuntimeAnimatorController boundTo;
        private PlayableGraph graph;
        private AnimationScriptPlayable playable;
        private float weight;
        private float shown;
        private float sent;
        private bool bending;
        private float nextBoneSearch;

        // Attacks whose animations belong to combo mods are left alone, since those
        // animations only fit the weapons they were made for

        internal static bool Covered(Humanoid h, Attack attack)
        {
            if (h == null || attack == null)
                return false;
            // Only horizontal and vertical swings are covered; every other attack type is never
            // bent.
            if (attack.m_attackType != Attack.AttackType.Horizontal && attack.m_attackType != Attack.AttackType.Vertical)
                return false;
            // The weapon's primary attack animation is checked as well, so any attack from a
            // weapon a combo mod claims is skipped, not just the claimed animation.
            if (AimMath.ClaimedByComboMod(h.GetCurrentWeapon()?.m_shared?.m_attack?.m_attackAnimation))
                return false;
            return !AimMath.ClaimedByComboMod(attack.m_attackAnimation);
        }

        private void Start()
        {
            owner = GetComponentInParent<Humanoid>();
            nview = owner != null ? owner.GetComponent<ZNetView>() : null;
            animator = GetComponent<Animator>();
        }

        private void Update()
        {
            if (owner == null || nview == null || !nview.IsValid() || animator == null)
                return;

            // The owner decides and shares it through the zdo; everyone else reads it back

            float want = nview.IsOwner() ? OwnPitch() : nview.GetZDO().GetFloat(ZdoKey, 0f);
            // Exponential approach that does not depend on frame rate. At 60 fps, dt ≈ 0.0167 and
            // 1 - exp(-0.167) ≈ 0.15, so about 15% of the remaining gap closes each frame.
            shown = Mathf.Lerp(shown, want, 1f - Mathf.Exp(-AimMath.Smoothing * Time.deltaTime));

            // Same 0.05 degree cutoff the job uses. Below it the graph is torn down instead of
            // left running with no effect.
            bool on = Mathf.Abs(shown) >= 0.05f;
            if (on && !bending)
            {
                // Reacquire against the current rig rather than trusting a mapping that
                // was cached against whatever rig it was made for
                DestroyGraph();
                nextBoneSearch = 0f;
            }

            bending = on;
            if (!on)
            {
                DestroyGraph();
                return;
            }
            if (!EnsureGraph())
                return;

            // The job is a struct held by value, so it has to be read, changed and set back for
            // the new values to reach it.
            var job = playable.GetJobData<BendJob>();
            job.pitch = shown;
            // Bends around the character's sideways axis, so the lean follows the way the body
            // faces.
            job.axis = owner.transform.right;
            playable.SetJobData(job);
        }

        // ---- job graph on the character animator ----

        private bool EnsureGraph()
        {
            // Stream handles are bound against one controller. A swapped controller needs a fresh
            // graph and fresh bindings.
            if (graph.IsValid() && boundTo == animator.runtimeAnimatorController)
                return true;

            DestroyGraph();

            var t = spineTransforms;
            // Cached bones may have been destroyed or may belong to a rig no longer under this
            // animator, so both cases force a new search.
            if (t[0] == null || t[1] == null || t[2] == null || !t[0].IsChildOf(transform) || !t[1].IsChildOf(transform) || !t[2].IsChildOf(transform))
            {
                // Player.Awake runs before the character is built, so the rig cannot be
                // found there. Look again every half second until it is there
                if (Time.unscaledTime < nextBoneSearch)
                    return false;
                nextBoneSearch = Time.unscaledTime + 0.5f;

                // Clear first so bones from an old rig never mix with bones from the new one.
                Array.Clear(t, 0, t.Length);
                foreach (var tr in GetComponentsInChildren<Transform>(true))
                {
                    var i = Array.IndexOf(SpineBones, tr.name);
                    // The first transform with each name wins. Later duplicates are ignored.
                    if (i < 0 || t[i] != null || !tr.IsChildOf(transform))
                        continue;
                    t[i] = tr;
                }
            }
            if (t[0] == null || t[1] == null || t[2] == null)
                return false;

            var job = new BendJob
            {
                spine = animator.BindStreamTransform(t[0]),
                spine1 = animator.BindStreamTransform(t[1]),
                spine2 = animator.BindStreamTransform(t[2])
            };

            graph = PlayableGraph.Create("ValheimWeaponClasses aim");
            // Game time, so the graph follows the game clock
            graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            playable = AnimationScriptPlayable.Create(graph, job);

            var output = AnimationPlayableOutput.Create(graph, "aim", animator);
            output.SetSourcePlayable(playable);
            output.SetAnimationStreamSource(AnimationStreamSource.PreviousInputs);

            graph.Play();
            // Remembered so a controller swap is caught on the next EnsureGraph call.
            boundTo = animator.runtimeAnimatorController;
            return true;
        }

        private void DestroyGraph()
        {
            if (graph.IsValid())
                graph.Destroy();
        }

        private void OnDestroy()
        {
            DestroyGraph();
        }

        private float OwnPitch()
        {
            var attacking = ((Character)owner).InAttack() && Covered(owner, CurrentAttack(owner));
            // Weight ramps between 0 and 1, so the lean eases in and out instead of snapping when
            // an attack starts or ends.
            weight = AimMath.Blend(weight, attacking, Time.deltaTime);
            // Example: a lookY of 0.5 is 30° up, capped at 20. At weight 0.5 that gives 10°.
            var pitch = weight * AimMath.Pitch(((Character)owner).GetLookDir().y);
            if (AimMath.ShouldSync(sent, pitch))
            {
                nview.GetZDO().Set(ZdoKey, pitch);
                sent = pitch;
            }
            return pitch;
        }

        private struct BendJob : IAnimationJob
        {
            public TransformStreamHandle spine;
            public TransformStreamHandle spine1;
            public TransformStreamHandle spine2;
            public Vector3 axis;
            public float pitch;

            public void ProcessRootMotion(AnimationStream stream)
            {
            }

            public void ProcessAnimation(AnimationStream stream)
            {
                // While pitch is this small the animated pose passes through untouched.
                if (Mathf.Abs(pitch) < 0.05f)
                    return;

                Bend(stream, spine, AimMath.SpineShare[0]);
                Bend(stream, spine1, AimMath.SpineShare[1]);
                Bend(stream, spine2, AimMath.SpineShare[2]);
            }

            private void Bend(AnimationStream stream, TransformStreamHandle h, float share)
            {
                if (!h.IsValid(stream))
                    return;
                // Multiplying on the left turns the already-animated rotation in world space. The
                // shares add up to 1, so a 20° pitch splits into 5°, 7° and 8°.
                h.SetRotation(stream, Quaternion.AngleAxis(-pitch * share, axis) * h.GetRotation(stream));
            }
        }
    }

    // One per character model, found where the Animator sits under the root

    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class AimLayerPlayerAwakePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            var animator = __instance != null ? __instance.GetComponentInChildren<Animator>() : null;
            // Guards against adding a second layer if Awake runs again on the same model.
            if (animator != null && animator.GetComponent<AimLayer>() == null)
                animator.gameObject.AddComponent<AimLayer>();
        }
    }

    // A covered attack started by a player gets a wider vertical angle, so the
    // targets the lean showed are the ones it lands on

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class AimStartAttackPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Humanoid __instance, bool __result)
        {
            // A false result means no attack started, so m_currentAttack does not belong to this
            // call.
            if (!__result || !(__instance is Player))
                return;
            var attack = AimLayer.CurrentAttack(__instance);
            if (AimLayer.Covered(__instance, attack))
                attack.m_maxYAngle = AimMath.MaxPitch;
        }
    }

    public static class AimMath
    {
        // Vertical angle a covered attack may aim at
        public const float MaxPitch = 40f;
        // Largest upward bend in degrees
        public const float MaxBendUp = 20f;
        // Largest downward bend in degrees
        public const float MaxBendDown = 35f;
        // Per second. Full from neutral in 125 ms
        public const float BlendRate = 8f;
        // Per second, how quickly the displayed tilt settles for anyone watching
        public const float Smoothing = 10f;
        // Degrees of change worth putting back on the zdo
        public const float SyncStep = 1f;

        // Share of the bend each spine bone takes

        public static readonly float[] SpineShare = { 0.25f, 0.35f, 0.4f };

        // The prefixes of the animations that combo mods play their attacks in

        public static readonly string[] ClaimedPrefixes =
        {
            "brawl_", "spearcombo", "spearguard", "comboaxe_", "comboknife_"
        };

        public static bool ClaimedByComboMod(string attackAnimation)
        {
            if (string.IsNullOrEmpty(attackAnimation))
                return false;
            foreach (var prefix in ClaimedPrefixes)
            {
                if (attackAnimation.StartsWith(prefix, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        public static float Pitch(float lookY)
        {
            // Asin returns NaN outside [-1, 1], and a normalized vector can drift just past 1 from
            // float rounding, so the input is clamped first.
            var deg = (float)(Math.Asin(Math.Max(-1f, Math.Min(1f, lookY))) * 180d / Math.PI);
            return Math.Max(-MaxBendDown, Math.Min(MaxBendUp, deg));
        }

        public static float Blend(float weight, bool attacking, float dt)
        {
            // A negative dt counts as zero. At BlendRate 8 and 60 fps each step is about 0.13, so
            // a full ramp takes roughly 8 frames.
            var step = BlendRate * Math.Max(0f, dt);
            if (!attacking)
                return Math.Max(0f, weight - step);
            return Math.Min(1f, weight + step);
        }

        // Only worth a write once the look has moved somewhere visible, except for the
        // write that brings it back to zero
        public static bool ShouldSync(float sent, float now)
        {
            // Decay ends at exactly 0, because Blend clamps and 0 times any pitch is 0. Without
            // the zero case, a leftover under 1° would stay on the zdo, for example sent 0.6 and
            // now 0, and watchers would keep a slight lean.
            return Math.Abs(now - sent) >= SyncStep || (now == 0f && sent != 0f);
        }
    }
}
