/*
 * Spawns short random lightning bolts from the owner's body surface at random intervals. Each
 * Update checks the owner, the attachment's Stopping flag and the scheduled time, then draws a new
 * gap and strikes one bolt. Finished bolts are kept in a list and handed back to
 * FxLightning.Strike for reuse.
 */
using System.Collections.Generic;
using UnityEngine;
namespace ValheimClassObelisk.Fx
{
    /// <summary>
    /// Jagged electric arcs that join the body and snap off without telling.
    /// Its own object so each class tunes how often and where.
    /// </summary>
    internal sealed class FxCrackle : MonoBehaviour
    {
        private Character _owner;
        private FxAttachment _attachment;
        private readonly List<FxLightning> _bolts = new List<FxLightning>();
        private Color _colour;
        private float _width;
        /// <summary>
        /// Time.time at which the next bolt may strike; zero at start, so the first bolt comes on
        /// the first Update.
        /// </summary>
        private float _next;
        private float _minGap;
        private float _maxGap;

        public static void Add(GameObject root, Character owner, FxAttachment attachment,
            Color colour, float width, float minGap, float maxGap)
        {
            var c = root.AddComponent<FxCrackle>();
            c._owner = owner;
            c._attachment = attachment;
            c._colour = colour;
            c._width = width;
            c._minGap = minGap;
            c._maxGap = maxGap;
        }

        /// <summary>
        /// New gaps only apply once the already scheduled time passes.
        /// </summary>
        public void SetGaps(float minGap, float maxGap, float width)
        {
            _minGap = minGap;
            _maxGap = maxGap;
            _width = width;
        }

        private void Update()
        {
            if (_owner == null || (_attachment != null && _attachment.Stopping)
                || Time.time < _next)
            {
                return;
            }
            _next = Time.time + Random.Range(_minGap, _maxGap);
            var body = Body.Of(_owner);
            var from = body.SurfacePoint();
            // Bolt length is 0.2 to 0.45 times body.Scale, so a body of scale 2 gets bolts 0.4 to
            // 0.9 long.
            var to = from + Random.onUnitSphere * Random.Range(0.2f, 0.45f) * body.Scale;
            FxLightning reuse = null;
            // Takes the first available bolt; null entries stay in the list and are skipped.
            foreach (var bolt in _bolts)
            {
                if (bolt != null && bolt.Available) { reuse = bolt; break; }
            }
            var made = FxLightning.Strike(from, to, _colour, _width * body.Scale, 0.09f, 0, transform, reuse);
            // Only a bolt struck with no reuse candidate joins the pool, so the list grows only
            // when it is empty or no bolt is available.
            if (made != null && reuse == null)
            {
                _bolts.Add(made);
            }
        }
    }
}
