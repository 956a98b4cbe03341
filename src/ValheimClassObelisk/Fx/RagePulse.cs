using UnityEngine;

namespace ValheimClassObelisk.Fx
{
    /// <summary>
    /// A red ring pulsing on the ground under the player, once per beat, while the
    /// attachment is alive.
    /// </summary>
    internal sealed class RagePulse : MonoBehaviour
    {
        internal const float BeatsPerSecond = 1.25f;
        /// <summary>How far into each beat, as a share of it, the pulse fires.</summary>
        private const float FirstBeat = 0.08f;

        private static readonly Color Beat = new Color(1f, 0.16f, 0.05f);

        private Player _owner;
        private int _lastCycle = -1;
        private FxAttachment _attachment;

        public static void Add(GameObject root, Player player, FxAttachment attachment)
        {
            RagePulse script = root.AddComponent<RagePulse>();
            script._owner = player;
            script._attachment = attachment;
        }

        private void Update()
        {
            // No pulse once the attachment is stopping.
            if (_owner == null || _attachment == null || _attachment.Stopping) return;
            // Taken from Time.time, so every ring beats in step: 1.25 beats a second is one every
            // 0.8 s.
            float phase = Time.time * BeatsPerSecond;
            int cycle = Mathf.FloorToInt(phase);
            // Fires once per cycle, at 0.08 of a beat in, which is 0.064 s after the cycle starts.
            if (cycle == _lastCycle || phase - cycle < FirstBeat) return;
            _lastCycle = cycle;
            FxGroundCircle.Pulse(Fx.Ground(_owner.transform.position), 0.35f, AuraTune.RageBeatReach, 0.42f, Beat, 0.1f, AuraTune.RageBeatIntensity, 0f);
        }
    }
}
