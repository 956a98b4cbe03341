// Stand-in for the engine's renderers, mesh filters, LOD groups, lights and cameras: plain holders that draw nothing.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        // The copies made by material/materials, which belong to this renderer alone.
        private readonly List<Material> _instances = new List<Material>();
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        // Nothing is drawn here: a renderer counts as seen while it would be drawn.
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(_materials);
        }

        public Material material
        {
            get
            {
                if (_materials.Length == 0) return null;
                return Own(0);
            }
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < _materials.Length; i++) Own(i);
                return (Material[])_materials.Clone();
            }
            set => sharedMaterials = value;
        }

        // Swaps a shared material for this renderer's own copy the first time it is asked for.
        private Material Own(int i)
        {
            Material shared = _materials[i];
            if (shared == null || _instances.Contains(shared)) return shared;
            var copy = new Material(shared) { name = shared.name + " (Instance)" };
            _instances.Add(copy);
            _materials[i] = copy;
            return copy;
        }

        public bool HasPropertyBlock() => !_block.isEmpty;

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.Values.CopyFrom(_block.Values);

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) _block.Clear();
            else _block.Values.CopyFrom(properties.Values);
        }

        // The world box of the renderer's local box.
        public Bounds bounds => ToWorld(LocalBox(), BoxSpace());

        internal virtual Bounds LocalBox() => default(Bounds);

        internal virtual Transform BoxSpace() => transform;

        internal static Bounds ToWorld(Bounds local, Transform space)
        {
            if (space == null) return local;
            Vector3 c = local.center, e = local.extents;
            Bounds world = new Bounds(space.TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                world.Encapsulate(space.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return world;
        }
    }

    public partial class MeshRenderer : Renderer
    {
        internal override Bounds LocalBox()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : default(Bounds);
        }
    }

    public partial class MeshFilter : Component
    {
        private Mesh _mesh;
        private bool _own;

        public Mesh sharedMesh
        {
            get => _mesh;
            set
            {
                _mesh = value;
                _own = false;
            }
        }

        // The first read swaps the shared mesh for a copy of its own.
        public Mesh mesh
        {
            get
            {
                if (_mesh != null && !_own)
                {
                    _mesh = Instantiate(_mesh);
                    _own = true;
                }
                return _mesh;
            }
            set
            {
                _mesh = value;
                _own = true;
            }
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        private Transform[] _bones = new Transform[0];
        private Bounds? _localBounds;

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public Transform[] bones
        {
            get => (Transform[])_bones.Clone();
            set => _bones = value == null ? new Transform[0] : (Transform[])value.Clone();
        }

        // Relative to the root bone; until set it is the mesh's own box.
        public Bounds localBounds
        {
            get => _localBounds ?? (sharedMesh != null ? sharedMesh.bounds : default(Bounds));
            set => _localBounds = value;
        }

        internal override Bounds LocalBox() => localBounds;

        internal override Transform BoxSpace() => rootBone != null ? rootBone : transform;

        // The mesh in its current pose, in this renderer's space: each vertex moved by its bones'
        // current transforms and bind poses, or copied as it is where the skin has no bones.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            // This stub never applies blend shapes, unlike Unity's BakeMesh, which also bakes the
            // current blend shape weights into the result.
            Mesh source = sharedMesh;
            mesh.Clear();
            if (source == null) return;
            Vector3[] vertices = source.vertices;
            Vector3[] normals = source.normals;
            BoneWeight[] weights = source.boneWeights;
            Matrix4x4[] bind = source.bindposes;
            if (weights.Length == vertices.Length && bind.Length == _bones.Length && _bones.Length > 0)
            {
                Matrix4x4 toLocal = useScale ? transform.worldToLocalMatrix : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
                var skin = new Matrix4x4[_bones.Length];
                for (int b = 0; b < skin.Length; b++)
                    skin[b] = _bones[b] != null ? toLocal * _bones[b].localToWorldMatrix * bind[b] : toLocal * transform.localToWorldMatrix;
                for (int i = 0; i < vertices.Length; i++)
                {
                    BoneWeight w = weights[i];
                    Vector3 v = vertices[i];
                    vertices[i] = skin[w.boneIndex0].MultiplyPoint3x4(v) * w.weight0 + skin[w.boneIndex1].MultiplyPoint3x4(v) * w.weight1
                        + skin[w.boneIndex2].MultiplyPoint3x4(v) * w.weight2 + skin[w.boneIndex3].MultiplyPoint3x4(v) * w.weight3;
                    if (i < normals.Length)
                    {
                        Vector3 n = normals[i];
                        normals[i] = (skin[w.boneIndex0].MultiplyVector(n) * w.weight0 + skin[w.boneIndex1].MultiplyVector(n) * w.weight1
                            + skin[w.boneIndex2].MultiplyVector(n) * w.weight2 + skin[w.boneIndex3].MultiplyVector(n) * w.weight3).normalized;
                    }
                }
            }
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = source.uv;
            mesh.colors = source.colors;
            mesh.subMeshCount = source.subMeshCount;
            for (int s = 0; s < source.subMeshCount; s++) mesh.SetTriangles(source.GetTriangles(s), s);
        }
    }

    public partial class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }

        public int positionCount
        {
            get => _positions.Length;
            set => System.Array.Resize(ref _positions, System.Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;

        public Vector3 GetPosition(int index) => _positions[index];

        public void SetPositions(Vector3[] positions)
        {
            int n = System.Math.Min(positions.Length, _positions.Length);
            System.Array.Copy(positions, _positions, n);
        }

        internal override Bounds LocalBox()
        {
            if (_positions.Length == 0) return default(Bounds);
            Bounds box = new Bounds(_positions[0], Vector3.zero);
            foreach (Vector3 p in _positions) box.Encapsulate(p);
            return box;
        }

        internal override Transform BoxSpace() => useWorldSpace ? null : transform;
    }

    public partial class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float minVertexDistance { get; set; } = 0.1f;
    }

    public partial struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public partial class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];

        public LOD[] GetLODs() => (LOD[])_lods.Clone();
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
    }

    public partial class Camera : Behaviour
    {
        // The first enabled, active camera tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Camera camera in FindObjectsOfType<Camera>())
                    if (camera.isActiveAndEnabled && camera.CompareTag("MainCamera")) return camera;
                return null;
            }
        }
    }

    public partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public enum LightType { Point = 2 }
    public enum LightShadows { None }
    public enum LightRenderMode { Auto, ForcePixel }
    public enum LineTextureMode { Stretch }
    public enum LineAlignment { View }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
}
