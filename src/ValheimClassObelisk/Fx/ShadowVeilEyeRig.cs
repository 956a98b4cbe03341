/*
 * Pins two glowing eye particles to a humanoid head and keeps them there. Add replaces any older
 * rig of the same name on that head, builds a counter-scaled root with one eye per side and places
 * it. LateUpdate then re-places the eyes every frame and destroys the rig once its owner's effect
 * is over. Watch or WatchWhile must give the rig an owner, since a rig without one removes itself
 * on its first LateUpdate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    /// <summary>
    /// Keeps Shadow Veil eyes placed on the head's face axis each frame and removes them once their owner's effect ends.
    /// </summary>
    internal sealed class ShadowVeilEyeRig : MonoBehaviour
    {
        /// <summary>
        /// Each eye's transform paired with its side, -1 or 1, which mirrors its x offset.
        /// </summary>
        private readonly List<KeyValuePair<Transform, float>> _eyes =
            new List<KeyValuePair<Transform, float>>();
        private Character _owner;
        private Func<bool> _alive;

        public void Watch(Character owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// With a delegate the rig lives while the delegate returns true; Watch alone keeps any
        /// delegate set earlier.
        /// </summary>
        public void WatchWhile(Character owner, Func<bool> alive)
        {
            _owner = owner;
            _alive = alive;
        }

        public static ShadowVeilEyeRig Add(
            Player player,
            string name,
            Color bright,
            Color deep,
            float size,
            float intensity,
            float seen,
            int order = 0)
        {
            Animator animator = player != null ? player.GetComponentInChildren<Animator>() : null;
            Transform head = animator != null && animator.isHuman
                ? animator.GetBoneTransform(HumanBodyBones.Head)
                : null;
            if (head != null)
            {
                // Inactive rigs are included; deactivating first hides a stale rig at once, since
                // Destroy only takes effect at the end of the frame.
                ShadowVeilEyeRig[] old = head.GetComponentsInChildren<ShadowVeilEyeRig>(true);
                foreach (ShadowVeilEyeRig stale in old)
                {
                    if (stale.name != "ClassFx_" + name) continue;
                    stale.gameObject.SetActive(false);
                    Destroy(stale.gameObject);
                }
            }
            GameObject root = head != null
                ? Fx.Root(name, head.position, 0f, head, true)
                : null;
            // No humanoid head means no rig and a null result.
            if (root == null) return null;
            Vector3 headScale = head.lossyScale;
            // Dividing by the head's world scale cancels it, so eye sizes and offsets stay in
            // world units for a uniformly scaled head; the floor keeps a zero scale from dividing
            // by zero.
            root.transform.localScale = new Vector3(
                1f / Mathf.Max(headScale.x, 0.0001f),
                1f / Mathf.Max(headScale.y, 0.0001f),
                1f / Mathf.Max(headScale.z, 0.0001f));
            ShadowVeilEyeRig rig = root.AddComponent<ShadowVeilEyeRig>();
            foreach (float side in new[] { -1f, 1f })
            {
                // Both colours have their alpha multiplied by seen, so the eyes fade with the
                // veil's visibility.
                ParticleSystem eye = Fx.Layer(root, new FxSpec
                {
                    Name = "eye",
                    Texture = "fx_glow",
                    Loop = true,
                    Burst = 1,
                    Rate = 30f,
                    LifeMin = 0.08f,
                    LifeMax = 0.1f,
                    SpeedMin = 0f,
                    SpeedMax = 0f,
                    SizeMin = size * 0.9f,
                    SizeMax = size,
                    ColorA = new Color(bright.r, bright.g, bright.b, bright.a * seen),
                    ColorB = new Color(deep.r, deep.g, deep.b, deep.a * seen),
                    Shape = FxShape.Point,
                    World = false,
                    Intensity = intensity
                });
                ParticleSystemRenderer renderer = eye != null
                    ? eye.GetComponent<ParticleSystemRenderer>()
                    : null;
                // Order the effect above the cloak so its shadow blend cannot dissolve it.
                if (renderer != null) renderer.sortingOrder = order;
                rig.Add(eye, side);
            }
            rig.Place();
            return rig;
        }

        public void Add(ParticleSystem eye, float side)
        {
            if (eye != null) _eyes.Add(new KeyValuePair<Transform, float>(eye.transform, side));
        }

        public void Place()
        {
            float tilt = ShadowVeilTune.HeadTilt * Mathf.Deg2Rad;
            // These vectors are perpendicular for any tilt. LookRotation points the root's z axis
            // along up and its y along forward, so at tilt 0, z is the head's −X and y is its +Y.
            Vector3 up = new Vector3(-Mathf.Cos(tilt), Mathf.Sin(tilt), 0f);
            Vector3 forward = new Vector3(Mathf.Sin(tilt), Mathf.Cos(tilt), 0f);
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.LookRotation(up, forward);
            foreach (KeyValuePair<Transform, float> eye in _eyes)
            {
                if (eye.Key == null) continue;
                // Offsets are in the rotated root's axes: EyeSide mirrored by side, EyeUp along y
                // and EyeForward along z.
                eye.Key.localPosition = new Vector3(
                    eye.Value * ShadowVeilTune.EyeSide,
                    ShadowVeilTune.EyeUp,
                    ShadowVeilTune.EyeForward);
            }
        }

        private void LateUpdate()
        {
            // An owner with a delegate asks the delegate; otherwise the owner must still carry a
            // ShadowVeilBody.
            bool aliveEffect = _owner != null && _alive != null
                ? _alive()
                : _owner != null && _owner.GetComponent<ShadowVeilBody>() != null;
            if (!aliveEffect) { Destroy(gameObject); return; }
            Place();
        }
    }
}
