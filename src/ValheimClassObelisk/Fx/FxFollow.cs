/*
 * Keeps an effect root on its target's position each LateUpdate. Once the target is gone or
 * inactive, it stops all child emitters and destroys the root after the linger time.
 */
using UnityEngine;
namespace ValheimClassObelisk.Fx
{
    internal sealed class FxFollow : MonoBehaviour
    {
        private Transform _target;
        private float _linger;
        private bool _released;

        public static void Attach(GameObject root, Transform target, float linger)
        {
            if (root == null) { return; }
            var f = root.AddComponent<FxFollow>();
            f._target = target;
            f._linger = linger;
        }

        private void LateUpdate()
        {
            if (_released) { return; }
            if (_target == null || !_target.gameObject.activeInHierarchy)
            {
                // Released is never reset, so following stops for good.
                _released = true;
                foreach (var ps in GetComponentsInChildren<ParticleSystem>())
                {
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
                // The delay lets particles already emitted finish before the root goes.
                Destroy(gameObject, _linger);
                return;
            }
            transform.position = _target.position;
        }
    }
}
