// A mesh seen side-on: its triangles flattened to (along, across), each corner keeping its thickness.
namespace ValheimClassObelisk.Fx
{
    internal sealed class SideView
    {
        // 9 floats a triangle: aL, aP, bL, bP, cL, cP, then the thickness at a, b and c.
        private readonly float[] _flat;

        public SideView(float[] flat)
        {
            _flat = flat ?? new float[0];
        }

        // The thickness range of every triangle that covers the point, each read
        // at the point itself; false where no triangle covers it.
        public bool Depth(float along, float across, out float lo, out float hi)
        {
            lo = float.MaxValue;
            hi = float.MinValue;
            for (int f = 0; f + 8 < _flat.Length; f += 9)
            {
                float ax = _flat[f], ay = _flat[f + 1];
                float bx = _flat[f + 2], by = _flat[f + 3];
                float cx = _flat[f + 4], cy = _flat[f + 5];
                float area = (bx - ax) * (cy - ay) - (cx - ax) * (by - ay);
                // A triangle seen edge-on covers no area.
                if (area > -1e-12f && area < 1e-12f) continue;
                float u = ((bx - along) * (cy - across) - (cx - along) * (by - across)) / area;
                float v = ((cx - along) * (ay - across) - (ax - along) * (cy - across)) / area;
                float w = 1f - u - v;
                const float Slack = -1e-5f;
                if (u < Slack || v < Slack || w < Slack) continue;
                float t = u * _flat[f + 6] + v * _flat[f + 7] + w * _flat[f + 8];
                if (t < lo) lo = t;
                if (t > hi) hi = t;
            }
            if (lo > hi)
            {
                lo = hi = 0f;
                return false;
            }
            return true;
        }
    }
}
