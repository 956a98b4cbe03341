/*
 * Draws ice on a chilled or frozen character and pins it in place while it is frozen. Ensure adds
 * one component per character and attaches a shell material and crystal clusters. Each Update
 * reads the chill from ColdSteelFreeze.VisualState, eases the shell's coverage and rime toward it,
 * and sizes the crystals by stacks. On freezing it records the animator speed and pose; HoldStill,
 * run in both Update and LateUpdate, then stops the animator and restores that pose, while
 * FixedUpdate stops sideways motion. Release undoes the stop, and Remove or Clear detaches
 * everything once the chill has faded or when asked.
 */
using UnityEngine;
using ValheimClassObelisk.Fx;

namespace ValheimClassObelisk
{
    // Visible icing for a slowed or frozen creature: a rime shell that thickens toward
    // frozen, plus crystal clusters.
    internal sealed class FrostCrust : MonoBehaviour
    {
        private static readonly int CoverageId = Shader.PropertyToID("_Coverage");
        private static readonly int RimeId = Shader.PropertyToID("_Rime");

        // Share of the crystal clusters shown before a full freeze, scaled by stacks.
        private const float StackCrystals = 0.75f;
        /// <summary>
        /// Rime targets: the shell eases toward the thinner frozen value once frozen and back to
        /// the spreading value otherwise, at 0.4 per second.
        /// </summary>
        private const float RimeSpreading = 0.2f;
        private const float RimeFrozen = 0.05f;

        private Character _owner;
        private FxOutline _shell;
        private float _coverage;
        private float _rime = 0.2f;
        private IceVariant _variant;

        private Animator _animator;
        private bool _stopped;
        private float _animatorSpeed = 1f;
        private Rigidbody _body;
        private Quaternion _rootRotation;
        private Quaternion _visualRotation;
        private Vector3 _visualPosition;
        private FrostCrystals _crystals;
        private bool _removing;

        // Last values written to the shell, so unchanged ones are not written again.
        private float _writtenCoverage = float.NaN;
        /// <summary>
        /// NaN never compares equal, so the first Update always writes both values.
        /// </summary>
        private float _writtenRime = float.NaN;

        public static void Ensure(Character target)
        {
            if (target == null)
            {
                return;
            }

            FrostCrust existing = target.GetComponent<FrostCrust>();
            if (existing != null && !existing._removing)
            {
                return;
            }

            // Like the check above, but over every copy, since Destroy is deferred and a removing
            // copy can sit beside a live one for a frame; any live copy means nothing is added.
            foreach (FrostCrust stale in target.GetComponents<FrostCrust>())
            {
                if (!stale._removing)
                {
                    return;
                }
            }

            FrostCrust crust = target.gameObject.AddComponent<FrostCrust>();
            crust._owner = target;
            crust._animator = target.GetComponentInChildren<Animator>();
            crust._body = target.GetComponent<Rigidbody>();
            // Without the ice material there is no shell, variant or crystals.
            crust._shell = FxAssets.Ice != null
                ? FxOutline.AttachMaterial(target, "frostcrust", FxAssets.Ice, true)
                : null;

            if (crust._shell != null)
            {
                crust._variant = IceVariant.Pick(target);
                crust._variant.ApplyTo(crust._shell);
                crust._shell.SetFloat("_Coverage", 0f);
                crust._crystals = new FrostCrystals(target, crust._variant);
            }
        }

        public static void Clear(Character target)
        {
            if (target == null)
            {
                return;
            }

            // Every copy still live is removed; copies already removing are left to finish.
            foreach (FrostCrust crust in target.GetComponents<FrostCrust>())
            {
                if (!crust._removing)
                {
                    crust.Remove();
                }
            }
        }

        private void Update()
        {
            bool frozen;
            int stacks;
            float target;
            ColdSteelFreeze.VisualState(_owner, out frozen, out stacks, out target);

            // A variant FrozenCover of zero or less falls back to 1.05 as the cap.
            float cap = Mathf.Min(target, _variant.FrozenCover > 0f ? _variant.FrozenCover : 1.05f);
            // Small leftover coverage counts as gone, so the component removes itself once the
            // chill has ended and the shell has faded to 0.02 or below.
            if (cap <= 0f && _coverage <= 0.02f)
            {
                Remove();
                return;
            }

            // Grows at 1.4 per second and melts at 2.5; e.g. going from 0 to 1 takes about 0.7 s,
            // and from 1 back to 0 about 0.4 s.
            float rate = cap > _coverage ? 1.4f : 2.5f;
            _coverage = Mathf.MoveTowards(_coverage, cap, Time.deltaTime * rate);
            _rime = Mathf.MoveTowards(_rime, frozen ? RimeFrozen : RimeSpreading, Time.deltaTime * 0.4f);

            if (_shell != null && _shell.Look != null)
            {
                // Skips writing unchanged values and properties the material lacks.
                if (_writtenCoverage != _coverage && _shell.Look.HasProperty(CoverageId))
                {
                    _shell.Look.SetFloat(CoverageId, _coverage);
                }
                if (_writtenRime != _rime && _shell.Look.HasProperty(RimeId))
                {
                    _shell.Look.SetFloat(RimeId, _rime);
                }
                _writtenCoverage = _coverage;
                _writtenRime = _rime;
            }

            if (_crystals != null)
            {
                // Stacks are read out of 5; e.g. 3 stacks with 8 clusters gives ceil(8 × 0.6 ×
                // 0.75) = 4 clusters, no icicles and strength 0.6, while frozen shows all clusters
                // and icicles at full strength.
                float normalized = stacks / 5f;
                _crystals.Show(
                    frozen ? _variant.Clusters : Mathf.CeilToInt(_variant.Clusters * normalized * StackCrystals),
                    frozen ? _variant.Icicles : 0,
                    frozen ? 1f : normalized);
                _crystals.Update(Time.deltaTime);
            }

            // Captured once, on the first frozen frame.
            if (frozen && !_stopped && _animator != null)
            {
                // Freeze the rig where it stands.
                _animatorSpeed = _animator.speed;
                _rootRotation = _owner.transform.rotation;
                _visualRotation = _animator.transform.localRotation;
                _visualPosition = _animator.transform.localPosition;
                _stopped = true;
            }
            else if (!frozen && _stopped)
            {
                Release();
            }

            HoldStill();
        }

        /// <summary>
        /// Runs after animation, so the saved pose is put back over anything the animator wrote
        /// this frame.
        /// </summary>
        private void LateUpdate() { HoldStill(); }

        private void HoldStill()
        {
            if (!_stopped || _animator == null)
            {
                return;
            }
            // A speed that other code has raised is stored again before zeroing, so Release
            // restores the latest nonzero speed.
            if (_animator.speed > 0f)
            {
                _animatorSpeed = _animator.speed;
                _animator.speed = 0f;
            }

            _owner.transform.rotation = _rootRotation;
            _animator.transform.localRotation = _visualRotation;
            _animator.transform.localPosition = _visualPosition;
        }

        private void FixedUpdate()
        {
            // Only the network owner changes the body's motion.
            if (!_stopped || _body == null || _owner == null || !_owner.IsOwner())
            {
                return;
            }
            Vector3 velocity = _body.linearVelocity;
            // Horizontal motion and any rise are cancelled but downward speed is kept, so a frozen
            // creature can still fall.
            _body.linearVelocity = new Vector3(0f, Mathf.Min(0f, velocity.y), 0f);
        }

        private void Release()
        {
            if (_stopped && _animator != null)
            {
                // Falls back to 1 if the stored speed was zero.
                _animator.speed = _animatorSpeed > 0f ? _animatorSpeed : 1f;
            }
            _stopped = false;
        }

        private void Remove()
        {
            // Runs once; disabling first stops Update and LateUpdate, and so HoldStill, from
            // running again before Destroy takes effect.
            if (_removing)
            {
                return;
            }
            _removing = true;
            enabled = false;
            Release();
            if (_owner != null)
            {
                FxOutline.Remove(_owner, "frostcrust");
            }
            if (_crystals != null)
            {
                _crystals.Clear();
                _crystals = null;
            }
            Destroy(this);
        }

        private void OnDestroy()
        {
            // Also covers destruction that doesn't go through Remove, so a destroyed crust does
            // not leave the animator at speed 0.
            Release();
            if (_crystals != null)
            {
                _crystals.Clear();
                _crystals = null;
            }
        }
    }
}
