using System;
using UnityEngine;

namespace ValheimClassObelisk.Fx;

/// Grayscale noise for the class shells' `_PatchNoise` - the texture their
/// bodies are holed by.
///
/// It is a value-noise with smooth steps between a coarse grid and a finer
/// one added over it.
///
/// It is deterministic (fixed seed) and built once, so every peer draws from
/// the same texture and the holes stay put.
internal static class PatchNoise
{
    /// <summary>
    /// 64 × 64 = 4096 texels; a coarse cell spans 16 texels, a fine one 8.
    /// </summary>
    private const int Size = 64;

    /// Cells across the texture, per layer.
    private const int CoarseCells = 4;
    private const int FineCells = 8;
    private const float FineWeight = 0.35f;

    private const int Seed = 1337;

    private static byte[] _values;
    private static Texture2D _texture;

    public static Texture2D Texture { get { Ensure(); return _texture; } }

    /// The value at a uv, for the CPU side: bilinear between the texels,
    /// wrapping at the edges like the texture does.
    public static float Sample(Vector2 uv)
    {
        Ensure();
        // Minus half a texel because texel centres sit at (x + 0.5)/Size, as in Ensure. uv 0.5
        // gives 31.5, halfway between texels 31 and 32.
        float fx = uv.x * Size - 0.5f, fy = uv.y * Size - 0.5f;
        int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
        float tx = fx - x0, ty = fy - y0;
        float a = Mathf.Lerp(At(x0, y0), At(x0 + 1, y0), tx);
        float b = Mathf.Lerp(At(x0, y0 + 1), At(x0 + 1, y0 + 1), tx);
        return Mathf.Lerp(a, b, ty);
    }

    private static float At(int x, int y)
        => _values[Wrap(y) * Size + Wrap(x)] / 255f;

    private static int Wrap(int i)
    {
        // C# % keeps the sign, so -1 % 64 is -1; adding Size makes it 63.
        int m = i % Size;
        return m < 0 ? m + Size : m;
    }

    private static void Ensure()
    {
        // Both are checked because a destroyed texture compares equal to null in Unity. A rebuild
        // gives the same values.
        if (_values != null && _texture != null) return;

        System.Random random = new System.Random(Seed);
        // Coarse is drawn before fine from the one generator; swapping them gives a different
        // texture.
        float[] coarse = Lattice(random, CoarseCells);
        float[] fine = Lattice(random, FineCells);

        float[] raw = new float[Size * Size];
        for (int y = 0; y < Size; y++)
        for (int x = 0; x < Size; x++)
        {
            float u = (x + 0.5f) / Size, v = (y + 0.5f) / Size;
            raw[y * Size + x] = Smooth(coarse, CoarseCells, u, v)
                              + FineWeight * Smooth(fine, FineCells, u, v);
        }

        // rank rather than normalise: a hole threshold then picks an exact
        // coverage, whatever the two layers happened to sum to.
        _values = Flatten(raw);

        Color32[] pixels = new Color32[Size * Size];
        for (int i = 0; i < pixels.Length; i++)
        {
            byte v = _values[i];
            pixels[i] = new Color32(v, v, v, 255);
        }

        // Linear, not sRGB, so a texel reads back as its byte; no mipmaps.
        Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false, true)
        {
            name = "ClassFx_patch_noise",
        };
        texture.wrapMode = TextureWrapMode.Repeat;  // wrap rather than clamp
        texture.filterMode = FilterMode.Bilinear;   // smooth holes, not square ones
        _texture = texture;
        _texture.SetPixels32(pixels);
        _texture.Apply(false, false);
    }

    private static float[] Lattice(System.Random random, int cells)
    {
        float[] lattice = new float[cells * cells];
        for (int i = 0; i < lattice.Length; i++) lattice[i] = (float)random.NextDouble();
        return lattice;
    }

    private static float Smooth(float[] lattice, int cells, float u, float v)
    {
        float fx = u * cells, fy = v * cells;
        int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
        float tx = fx - x0, ty = fy - y0;
        tx = tx * tx * (3f - 2f * tx);  // smoothstep, so the cells do not show
        ty = ty * ty * (3f - 2f * ty);

        // Wrapping the lattice makes the noise tile, matching the texture's Repeat.
        int ax = x0 % cells, bx = (x0 + 1) % cells;
        int ay = y0 % cells, by = (y0 + 1) % cells;
        float a = Mathf.Lerp(lattice[ay * cells + ax], lattice[ay * cells + bx], tx);
        float b = Mathf.Lerp(lattice[by * cells + ax], lattice[by * cells + bx], tx);
        return Mathf.Lerp(a, b, ty);
    }

    private static byte[] Flatten(float[] raw)
    {
        int[] order = new int[raw.Length];
        for (int i = 0; i < order.Length; i++) order[i] = i;
        // Sorts a copy as keys with the indices alongside, so order lists texels from lowest to
        // highest.
        Array.Sort(raw.Clone() as float[], order);

        byte[] values = new byte[raw.Length];
        for (int rank = 0; rank < order.Length; rank++)
            values[order[rank]] = (byte)(rank * 255 / (order.Length - 1));
        return values;
    }
}
