// Splits a triangle list into its connected pieces, treating corners closer than a weld distance as one.
using System;
using System.Collections.Generic;

namespace ValheimClassObelisk.Marks
{
    internal static class MeshPieces
    {
        /// <summary>
        /// The piece of each triangle (tris holds three corner indices a triangle, xyz three
        /// floats a corner). Two triangles are in one piece when they share a corner, or corners
        /// within weld of each other, directly or through others. Pieces are numbered 0, 1, 2 …
        /// in the order their first triangle appears.
        /// </summary>
        public static int[] PieceOfTriangle(int[] tris, float[] xyz, float weld)
        {
            int corners = xyz.Length / 3;
            int[] parent = new int[corners];
            for (int i = 0; i < corners; i++) parent[i] = i;

            // Corners are welded through a grid of weld-sized cells: a corner can only be within
            // weld of corners in its own cell or the 26 around it.
            float cell = weld > 0f ? weld : 1e-6f;
            var grid = new Dictionary<(long, long, long), List<int>>();
            var seen = new bool[corners];
            foreach (int c in tris)
            {
                if (seen[c]) continue;
                seen[c] = true;
                long x = (long)Math.Floor(xyz[c * 3] / cell), y = (long)Math.Floor(xyz[c * 3 + 1] / cell), z = (long)Math.Floor(xyz[c * 3 + 2] / cell);
                for (long dx = -1; dx <= 1; dx++)
                    for (long dy = -1; dy <= 1; dy++)
                        for (long dz = -1; dz <= 1; dz++)
                        {
                            if (!grid.TryGetValue((x + dx, y + dy, z + dz), out List<int> near)) continue;
                            foreach (int other in near)
                                if (Close(xyz, c, other, weld)) Join(parent, c, other);
                        }
                if (!grid.TryGetValue((x, y, z), out List<int> here)) grid[(x, y, z)] = here = new List<int>();
                here.Add(c);
            }

            int triangles = tris.Length / 3;
            for (int t = 0; t < triangles; t++)
            {
                Join(parent, tris[t * 3], tris[t * 3 + 1]);
                Join(parent, tris[t * 3], tris[t * 3 + 2]);
            }

            var number = new Dictionary<int, int>();
            int[] pieceOf = new int[triangles];
            for (int t = 0; t < triangles; t++)
            {
                int root = Root(parent, tris[t * 3]);
                if (!number.TryGetValue(root, out int piece)) number[root] = piece = number.Count;
                pieceOf[t] = piece;
            }
            return pieceOf;
        }

        /// <summary>How many pieces a PieceOfTriangle result holds.</summary>
        public static int Count(int[] pieceOf)
        {
            int most = -1;
            foreach (int piece in pieceOf) most = Math.Max(most, piece);
            return most + 1;
        }

        private static bool Close(float[] xyz, int a, int b, float weld)
        {
            float dx = xyz[a * 3] - xyz[b * 3], dy = xyz[a * 3 + 1] - xyz[b * 3 + 1], dz = xyz[a * 3 + 2] - xyz[b * 3 + 2];
            return dx * dx + dy * dy + dz * dz <= weld * weld;
        }

        private static int Root(int[] parent, int i)
        {
            while (parent[i] != i)
            {
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }

        private static void Join(int[] parent, int a, int b)
        {
            int ra = Root(parent, a), rb = Root(parent, b);
            if (ra != rb) parent[Math.Max(ra, rb)] = Math.Min(ra, rb);
        }
    }
}
