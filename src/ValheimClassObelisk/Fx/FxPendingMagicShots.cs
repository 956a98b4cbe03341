/*
 * Holds projectile network ids for up to one second of unscaled time until FxNet can resolve each
 * to a Projectile, then calls FxNet.DrawPendingMagicShot once for it. Ids that never resolve are
 * dropped at the deadline.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    internal sealed class FxPendingMagicShots : MonoBehaviour
    {
        private readonly Dictionary<ZDOID, float> _pending = new Dictionary<ZDOID, float>();
        private readonly List<ZDOID> _done = new List<ZDOID>();

        internal void Add(ZDOID id)
        {
            // Adding an id that is already pending resets its deadline, but once 128 are pending
            // nothing is added or reset.
            if (_pending.Count < 128)
            {
                _pending[id] = Time.unscaledTime + 1f;
            }
        }

        private void Update()
        {
            _done.Clear();
            foreach (KeyValuePair<ZDOID, float> entry in _pending)
            {
                if (Time.unscaledTime >= entry.Value)
                {
                    _done.Add(entry.Key);
                    continue;
                }

                Projectile projectile = FxNet.Find<Projectile>(entry.Key);
                if (projectile == null)
                {
                    continue;
                }

                _done.Add(entry.Key);
                try
                {
                    FxNet.DrawPendingMagicShot(projectile);
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogWarning("[ClassFx] delayed Magic Shot failed: " + ex.Message);
                }
            }

            // Removal waits until after the loop because the dictionary cannot change during its
            // foreach.
            foreach (ZDOID id in _done)
            {
                _pending.Remove(id);
            }
        }
    }
}
