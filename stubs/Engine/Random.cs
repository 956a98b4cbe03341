// Stand-in for the engine's Random: a seeded xorshift128 generator with the engine's range rules.
using System;

namespace UnityEngine
{
    public static partial class Random
    {
        static uint s_x, s_y, s_z, s_w;

        /// <summary>
        /// Every run starts from the same fixed seed here, unlike the engine, which picks a
        /// different seed each run.
        /// </summary>
        static Random() => InitState(5489);

        public static void InitState(int seed)
        {
            // Spread the seed over the four words with a linear congruential sequence.
            uint s = (uint)seed;
            s_x = s;
            s_y = s = s * 1812433253u + 1u;
            s_z = s = s * 1812433253u + 1u;
            s_w = s * 1812433253u + 1u;
        }

        static uint Next()
        {
            uint t = s_x ^ (s_x << 11);
            s_x = s_y;
            s_y = s_z;
            s_z = s_w;
            s_w = s_w ^ (s_w >> 19) ^ t ^ (t >> 8);
            return s_w;
        }

        // Uniform in [0, 1], both ends included.
        public static float value => (Next() & 0x7fffff) / (float)0x7fffff;

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return minInclusive + (int)(Next() % (uint)(maxExclusive - minInclusive));
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f);
                float a = Range(0f, Mathf.PI * 2f);
                float r = Mathf.Sqrt(1f - z * z);
                return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * (float)Math.Pow(value, 1.0 / 3.0);

        public static Vector2 insideUnitCircle
        {
            get
            {
                float a = Range(0f, Mathf.PI * 2f);
                float r = Mathf.Sqrt(value);
                return new Vector2(r * Mathf.Cos(a), r * Mathf.Sin(a));
            }
        }

        // Uniform over rotations (Shoemake's method).
        public static Quaternion rotation
        {
            get
            {
                float u1 = value, u2 = Range(0f, Mathf.PI * 2f), u3 = Range(0f, Mathf.PI * 2f);
                float a = Mathf.Sqrt(1f - u1), b = Mathf.Sqrt(u1);
                return new Quaternion(a * Mathf.Sin(u2), a * Mathf.Cos(u2), b * Mathf.Sin(u3), b * Mathf.Cos(u3));
            }
        }
    }
}
