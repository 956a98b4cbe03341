/*
 * Every quarter second, reads a value from a BodySpots and calls a redraw callback when that value
 * has drifted at least 0.03 from Shown.
 */
using System;
using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    internal sealed class BodyRamp : MonoBehaviour
    {
        public static BodyRamp Add(BodySpots spots, Func<BodySpots, float> look, Action<BodySpots> show)
        {
            BodyRamp ramp = spots.gameObject.AddComponent<BodyRamp>();
            ramp._spots = spots;
            ramp._look = look;
            ramp._show = show;
            ramp.Shown = look(spots);
            return ramp;
        }

        public float Shown { get; set; }

        private void Update()
        {
            if (Time.time < _nextLook || _spots == null || _spots.Ending) { return; }
            _nextLook = Time.time + LookEvery;
            // Shown is not changed here, so unless the callback or another caller updates it, show
            // runs on every check while the gap lasts. With Shown at 0.40, a read of 0.45 calls
            // show and a read of 0.42 does not.
            if (Mathf.Abs(_look(_spots) - Shown) >= Step) { _show(_spots); }
        }

        private const float Step = 0.03f;
        private const float LookEvery = 0.25f;
        private BodySpots _spots;
        private Func<BodySpots, float> _look;
        private Action<BodySpots> _show;
        private float _nextLook;
    }
}
