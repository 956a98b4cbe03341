// Stand-in for the engine's materials, shaders, textures, sprites and render targets: they hold their values and draw nothing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // Keyed values kept in two lists, so the engine's copy of an object copies them too.
    internal sealed class ValueBag<K>
    {
        private readonly List<K> _keys = new List<K>();
        private readonly List<object> _values = new List<object>();

        public int Count => _keys.Count;
        public K Key(int i) => _keys[i];
        public object Value(int i) => _values[i];
        public IEnumerable<K> Keys => _keys;

        public bool TryGet(K key, out object value)
        {
            int i = _keys.IndexOf(key);
            value = i >= 0 ? _values[i] : null;
            return i >= 0;
        }

        public T Get<T>(K key, T fallback) => TryGet(key, out object value) && value is T typed ? typed : fallback;

        public void Set(K key, object value)
        {
            int i = _keys.IndexOf(key);
            if (i >= 0) _values[i] = value;
            else
            {
                _keys.Add(key);
                _values.Add(value);
            }
        }

        public void Clear()
        {
            _keys.Clear();
            _values.Clear();
        }

        public void CopyFrom(ValueBag<K> other)
        {
            Clear();
            _keys.AddRange(other._keys);
            foreach (object value in other._values) _values.Add(value is Array array ? array.Clone() : value);
        }
    }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        internal static readonly List<string> IdNames = new List<string>();
        private static readonly HashSet<string> GlobalKeywords = new HashSet<string>();

        // The properties the shader's materials have been given; every material of the shader then has them.
        internal readonly HashSet<int> Declared = new HashSet<int>();

        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Any name gives a shader here: one is made on the first request and reused after
            // that. Unity's Shader.Find returns null for a shader it cannot find. A null name
            // gives null here.
            if (!Found.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader { name = name };
                Found[name] = shader;
            }
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id))
            {
                id = IdNames.Count;
                IdNames.Add(name);
                Ids[name] = id;
            }
            return id;
        }

        public static void EnableKeyword(string keyword) { GlobalKeywords.Add(keyword); }

        public static bool IsKeywordEnabled(string keyword) { return GlobalKeywords.Contains(keyword); }
    }

    public partial class Material : Object
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        private readonly ValueBag<int> _values = new ValueBag<int>();
        private readonly ValueBag<int> _texST = new ValueBag<int>();
        private readonly List<string> _keywords = new List<string>();
        private Shader _shader;
        private int _renderQueue = -1;

        public Material(Shader shader)
        {
            _shader = shader;
        }

        public Material(Material source)
        {
            _shader = source._shader;
            name = source.name;
            _renderQueue = source._renderQueue;
            _values.CopyFrom(source._values);
            _texST.CopyFrom(source._texST);
            _keywords.AddRange(source._keywords);
        }

        public Shader shader
        {
            get => _shader;
            set
            {
                _shader = value;
                if (value != null) value.Declared.UnionWith(_values.Keys);
            }
        }

        // -1 stands for "the shader's own queue".
        public int renderQueue
        {
            // An unset queue (-1) reads as 2000 whatever the shader is, while Unity reports the
            // shader's own queue, such as 3000 for a transparent shader.
            get => _renderQueue >= 0 ? _renderQueue : 2000;
            set => _renderQueue = value;
        }

        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }

        public Texture mainTexture { get => GetTexture(MainTexId); set => SetTexture(MainTexId, value); }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        /// <summary>
        /// A property counts here only once some material of this shader has been given it, by a
        /// setter or by being moved to this shader. Unity asks the shader itself, so a property the
        /// shader declares but no material has set gives true there and false here.
        /// </summary>
        public bool HasProperty(int nameID) => _values.TryGet(nameID, out _) || (_shader != null && _shader.Declared.Contains(nameID));

        private void Put(int id, object value)
        {
            _values.Set(id, value);
            if (_shader != null) _shader.Declared.Add(id);
        }

        private T Take<T>(int id) => _values.TryGet(id, out object value) && value is T typed ? typed : default(T);

        public void SetFloat(string name, float value) => Put(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => Put(nameID, value);
        public float GetFloat(string name) => Take<float>(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Take<float>(nameID);

        public void SetColor(string name, Color value) => Put(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Put(nameID, value);
        public Color GetColor(string name) => Take<Color>(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Take<Color>(nameID);

        public void SetVector(string name, Vector4 value) => Put(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => Put(nameID, value);

        public void SetVectorArray(string name, Vector4[] values) => SetVectorArray(Shader.PropertyToID(name), values);
        public void SetVectorArray(int nameID, Vector4[] values) => Put(nameID, (Vector4[])values.Clone());
        public void SetVectorArray(string name, List<Vector4> values) => SetVectorArray(Shader.PropertyToID(name), values);
        public void SetVectorArray(int nameID, List<Vector4> values) => Put(nameID, values.ToArray());

        public void SetTexture(string name, Texture value) => Put(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => Put(nameID, value);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID)
        {
            Texture texture = Take<Texture>(nameID);
            return texture != null ? texture : null;
        }

        private Vector4 ST(int id) => _texST.TryGet(id, out object st) ? (Vector4)st : new Vector4(1f, 1f, 0f, 0f);

        public void SetTextureScale(string name, Vector2 value)
        {
            int id = Shader.PropertyToID(name);
            Vector4 st = ST(id);
            _texST.Set(id, new Vector4(value.x, value.y, st.z, st.w));
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            int id = Shader.PropertyToID(name);
            Vector4 st = ST(id);
            _texST.Set(id, new Vector4(st.x, st.y, value.x, value.y));
        }

        public Vector2 GetTextureScale(string name)
        {
            Vector4 st = ST(Shader.PropertyToID(name));
            return new Vector2(st.x, st.y);
        }

        public Vector2 GetTextureOffset(string name)
        {
            Vector4 st = ST(Shader.PropertyToID(name));
            return new Vector2(st.z, st.w);
        }

        // The texture slots this material holds.
        public string[] GetTexturePropertyNames()
        {
            // Lists only the slots this material was given a texture or null for, in the order
            // they were first set. Unity lists every texture property the shader declares, set or
            // not.
            var names = new List<string>();
            for (int i = 0; i < _values.Count; i++)
                if (_values.Value(i) == null || _values.Value(i) is Texture) names.Add(Shader.IdNames[_values.Key(i)]);
            return names.ToArray();
        }

        public void EnableKeyword(string keyword)
        {
            if (!_keywords.Contains(keyword)) _keywords.Add(keyword);
        }

        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    // Per-renderer overrides of material values.
    public partial class MaterialPropertyBlock
    {
        internal readonly ValueBag<int> Values = new ValueBag<int>();

        internal bool isEmpty => Values.Count == 0;

        public void Clear() { Values.Clear(); }

        public void SetFloat(string name, float value) => Values.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => Values.Set(nameID, value);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => Values.TryGet(nameID, out object v) && v is float f ? f : 0f;
        public bool HasFloat(string name) => HasFloat(Shader.PropertyToID(name));
        public bool HasFloat(int nameID) => Values.TryGet(nameID, out object v) && v is float;

        public void SetColor(string name, Color value) => Values.Set(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Values.Set(nameID, value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => Values.TryGet(nameID, out object v) && v is Color c ? c : default(Color);
        public bool HasColor(string name) => HasColor(Shader.PropertyToID(name));
        public bool HasColor(int nameID) => Values.TryGet(nameID, out object v) && v is Color;

        public void SetVector(string name, Vector4 value) => Values.Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => Values.Set(nameID, value);

        public void SetTexture(string name, Texture value) => Values.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => Values.Set(nameID, value);
    }

    public partial class Texture : Object
    {
        internal int W;
        internal int H;
        // Level 0 pixels, bottom row first, as the engine stores them.
        internal Color32[] Pixels = new Color32[0];

        public int width => W;
        public int height => H;
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapMode
        {
            get => wrapModeU;
            set { wrapModeU = value; wrapModeV = value; }
        }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public virtual int mipmapCount => 1;

        internal void Size(int w, int h)
        {
            W = Math.Max(1, w);
            H = Math.Max(1, h);
            Pixels = new Color32[W * H];
        }

        // Nearest texel at (u, v) in 0..1, clamped to the edge.
        internal Color32 Sample(float u, float v)
        {
            int x = Math.Min(W - 1, Math.Max(0, (int)(u * W)));
            int y = Math.Min(H - 1, Math.Max(0, (int)(v * H)));
            return Pixels[y * W + x];
        }
    }

    public partial class Texture2D : Texture
    {
        // Levels below 0; index 0 of this list is mip level 1.
        private readonly List<Color32[]> _mips = new List<Color32[]>();
        private TextureFormat _format;

        public bool isReadable { get; private set; } = true;
        public TextureFormat format => _format;
        public override int mipmapCount => 1 + _mips.Count;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Reinitialize(width, height, textureFormat, mipChain);
        }

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            Size(width, height);
            _format = format;
            _mips.Clear();
            if (hasMipMap)
                for (int w = W, h = H; w > 1 || h > 1;)
                {
                    w = Math.Max(1, w / 2);
                    h = Math.Max(1, h / 2);
                    _mips.Add(new Color32[w * h]);
                }
            return true;
        }

        private Color32[] Level(int level) => level == 0 ? Pixels : _mips[level - 1];

        private int LevelWidth(int level) => Math.Max(1, W >> level);

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= W || y >= H) return;
            Pixels[y * W + x] = color;
        }

        public Color32[] GetPixels32() => GetPixels32(0);

        public Color32[] GetPixels32(int miplevel) => (Color32[])Level(miplevel).Clone();

        public void SetPixels32(Color32[] colors) => SetPixels32(colors, 0);

        public void SetPixels32(Color32[] colors, int miplevel)
        {
            Color32[] level = Level(miplevel);
            if (colors.Length != level.Length) throw new ArgumentException("Array size must match the texture level size.");
            Array.Copy(colors, level, level.Length);
        }

        // RGBA32 bytes, level 0 first, then the mip levels while data lasts.
        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length < Pixels.Length * 4) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            int at = 0;
            for (int level = 0; level < mipmapCount && at + Level(level).Length * 4 <= data.Length; level++)
            {
                Color32[] pixels = Level(level);
                for (int i = 0; i < pixels.Length; i++, at += 4)
                    pixels[i] = new Color32(data[at], data[at + 1], data[at + 2], data[at + 3]);
            }
        }

        // Copies a rectangle of the active render target into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture from = RenderTexture.active;
            // With no active render target nothing is copied here, whereas Unity reads from the
            // screen in that case.
            if (from == null) return;
            int sx = (int)source.x, sy = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= from.W || fy >= from.H || tx < 0 || ty < 0 || tx >= W || ty >= H) continue;
                    Pixels[ty * W + tx] = from.Pixels[fy * from.W + fx];
                }
            if (recalculateMipMaps) BuildMips();
        }

        public void Apply() => Apply(true, false);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
            if (updateMipmaps) BuildMips();
            // Only the flag changes: GetPixels32 and the other calls keep working afterwards,
            // whereas Unity refuses to read a texture that is no longer readable.
            if (makeNoLongerReadable) isReadable = false;
        }

        // Each level is the 2x2 average of the level above.
        private void BuildMips()
        {
            for (int level = 1; level < mipmapCount; level++)
            {
                Color32[] above = Level(level - 1), here = Level(level);
                int aw = LevelWidth(level - 1), ah = Math.Max(1, H >> (level - 1));
                int w = LevelWidth(level), h = Math.Max(1, H >> level);
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int r = 0, g = 0, b = 0, a = 0;
                        for (int k = 0; k < 4; k++)
                        {
                            Color32 c = above[Math.Min(ah - 1, y * 2 + k / 2) * aw + Math.Min(aw - 1, x * 2 + k % 2)];
                            r += c.r; g += c.g; b += c.b; a += c.a;
                        }
                        here[y * w + x] = new Color32((byte)(r / 4), (byte)(g / 4), (byte)(b / 4), (byte)(a / 4));
                    }
            }
        }
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTextureFormat format { get; private set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // depthBuffer and readWrite are ignored and no pool is kept, so each call makes a new
            // texture and ReleaseTemporary only unsets active. Unity reuses released temporaries.
            var texture = new RenderTexture { format = format };
            texture.Size(width, height);
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (active == temp) active = null;
        }
    }

    public static partial class Graphics
    {
        // Copies the source into the target, scaled to the target's size.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) return;
            // Each target pixel takes the nearest source texel whatever filterMode says, while
            // Unity filters by the source's mode, which is bilinear by default. A null dest is
            // ignored here, where Unity draws to the screen.
            for (int y = 0; y < dest.H; y++)
                for (int x = 0; x < dest.W; x++)
                    dest.Pixels[y * dest.W + x] = source.Sample((x + 0.5f) / dest.W, (y + 0.5f) / dest.H);
        }
    }

    public static partial class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }

        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return ToHtmlStringRGB(color) + c.a.ToString("X2");
        }
    }

    public static partial class SystemInfo
    {
        // Nothing is drawn here, so no graphics device is present.
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Null;
    }

    public static partial class RenderSettings
    {
        public static Color ambientLight { get; set; }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default(Vector4))
        {
            if (texture == null) return null;
            // The pivot comes in as a fraction of the rect and is kept in pixels, as the engine reports it.
            return new Sprite
            {
                name = texture.name,
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                border = border
            };
        }
    }

    public partial class AssetBundle : Object
    {
        private readonly List<Object> _assets = new List<Object>();

        // Bundles built by the engine's editor cannot be read here. What loads is a text listing,
        // one asset a line: "Material NAME SHADER", "Texture2D NAME WIDTH HEIGHT" or "GameObject NAME"
        // (an empty prefab); else null.
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null) return null;
            var bundle = new AssetBundle();
            foreach (string line in System.Text.Encoding.UTF8.GetString(binary).Split('\n'))
            {
                string[] words = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 3 && words[0] == "Material")
                    bundle._assets.Add(new Material(Shader.Find(words[2])) { name = words[1] });
                else if (words.Length == 4 && words[0] == "Texture2D" && int.TryParse(words[2], out int w) && int.TryParse(words[3], out int h))
                    bundle._assets.Add(new Texture2D(w, h) { name = words[1] });
                else if (words.Length == 2 && words[0] == "GameObject")
                    bundle._assets.Add(EngineLoop.Asset(words[1]));
                else if (words.Length > 0 && !words[0].StartsWith("#")) return null;
            }
            return bundle._assets.Count > 0 ? bundle : null;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            foreach (Object asset in _assets)
                if (asset is T typed && asset.name == name) return typed;
            return null;
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object asset in _assets)
                if (asset is T typed) found.Add(typed);
            return found.ToArray();
        }
    }

    public enum SpriteMeshType { FullRect, Tight }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Bilinear = 1, Trilinear = 2 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Linear = 1, sRGB = 2 }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}
