using UnityEngine;

namespace ValheimClassObelisk.Marks
{
    /// <summary>
    /// The surface of an ooze patch sways gently, showing that it holds liquid. The resolution
    /// is low and animation is only applied when the patch is actually seen.
    /// </summary>
    internal sealed class OozeSurface : MonoBehaviour
    {
        private MeshRenderer _renderer;
        private Mesh _mesh;
        private Vector3[] _vertices;
        private float[] _heights;
        private float[] _amplitudes;
        private float[] _phases;
        private float _nextUpdate;

        internal void Setup(MeshRenderer renderer, float depth, int seed)
        {
            _renderer = renderer;
            _mesh = GetComponent<MeshFilter>().sharedMesh;
            // Marked dynamic because its vertices are rewritten every few frames.
            _mesh.MarkDynamic();

            Bounds bounds = _mesh.bounds;
            // The amplitude is depth × 0.13 either way, so 0.26 covers the full swing. Bounds are
            // not recalculated when the vertices change.
            bounds.Expand(new Vector3(0f, depth * 0.26f, 0f));
            _mesh.bounds = bounds;

            _vertices = _mesh.vertices;
            _heights = new float[_vertices.Length];
            _amplitudes = new float[_vertices.Length];
            _phases = new float[_vertices.Length];
            Vector2[] uv = _mesh.uv;
            // 0.024543693 is 2π/256, so the 256 values of seed & 255 spread offsets over one whole
            // cycle.
            float offset = (seed & 255) * 0.024543693f;

            for (int i = 0; i < _vertices.Length; i++)
            {
                // UVs from 0 to 1 become -1 to 1, and the amplitude falls to zero at radius 1 and
                // beyond.
                Vector2 coordinate = uv[i] * 2f - Vector2.one;
                _heights[i] = _vertices[i].y;

                // The height is kept at the edges so that the basin still fits the rock.
                _amplitudes[i] = depth * 0.13f * Mathf.Max(0f, 1f - coordinate.sqrMagnitude);
                _phases[i] = coordinate.magnitude * 11f + coordinate.x * 3f + offset;
            }
        }

        private void LateUpdate()
        {
            // Hidden patches are not animated, and visible ones change about 12.5 times a second.
            if (_renderer == null || !_renderer.isVisible || Time.time < _nextUpdate) return;
            _nextUpdate = Time.time + 0.08f;

            float phase = Time.time * 2.4f;
            for (int i = 0; i < _vertices.Length; i++)
                _vertices[i].y = _heights[i] + _amplitudes[i] * Mathf.Sin(_phases[i] - phase);

            _mesh.SetVertices(_vertices, 0, _vertices.Length, UnityEngine.Rendering.MeshUpdateFlags.DontRecalculateBounds);
            // Normals are recomputed so the lighting follows the moving surface.
            _mesh.RecalculateNormals();
        }
    }

    /// <summary>Destroys a per-instance ooze mesh with the displayed object.</summary>
    internal sealed class MeshGone : MonoBehaviour
    {
        public Mesh Mesh;

        private void OnDestroy()
        {
            // A mesh is not freed along with its GameObject, so it is destroyed here.
            if (Mesh != null) Destroy(Mesh);
        }
    }
}
