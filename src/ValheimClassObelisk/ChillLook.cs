using UnityEngine;
using ValheimClassObelisk.Fx;

namespace ValheimClassObelisk
{
    // Frost aura for a chilled or frozen monster.
    internal sealed class ChillLook : MonoBehaviour
    {
        private Character _owner;
        private float _next;
        private bool _removing;

        public static void Ensure(Character target)
        {
            if (target == null)
            {
                return;
            }
            ChillLook existing = target.GetComponent<ChillLook>();
            if (existing != null && !existing._removing)
            {
                return;
            }

            // Destroy() is deferred to end of frame, so a dying aura and its replacement can coexist
            // one frame; skip rather than stack two frost shells.
            foreach (ChillLook stale in target.GetComponents<ChillLook>())
            {
                if (!stale._removing)
                {
                    return;
                }
            }

            ChillLook look = target.gameObject.AddComponent<ChillLook>();
            look._owner = target;
        }

        private void Update()
        {
            // Checks five times a second rather than every frame.
            if (Time.time < _next)
            {
                return;
            }
            _next = Time.time + 0.2f;

            // && binds tighter than ||, so the aura stays while the creature is either slowed or
            // frozen.
            if (_owner == null || _owner.IsDead()
                || ColdSteelFreeze.SlowOf(_owner) <= 0f && !ColdSteelFreeze.IsFrozen(_owner))
            {
                // Flagged before the deferred Destroy, so Ensure can add a fresh aura meanwhile.
                _removing = true;
                enabled = false;
                Destroy(this);
                return;
            }

            // Look level follows the chill, never below 1.
            StatusVisuals.Chill(_owner, 0.5f, Mathf.Max(1, ColdSteelFreeze.LookLevel(_owner)));
        }

    }
}
