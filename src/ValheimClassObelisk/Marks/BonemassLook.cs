/*
 * Builds a bone pile from pieces cut once and kept in static state. BonePile and Describe both
 * call Pieces, which returns the cached list while its first mesh still exists. Otherwise Pieces
 * cuts every usable skin under "Visual" with CutMesh. CutMesh brings vertices into the visual's
 * space and groups each sub-mesh's triangles by MeshPieces. MakePiece then turns each group into a
 * self-centred mesh. The pieces are sorted largest first, and BonePile lays copies of the first
 * few out with a seeded random, so the same seed repeats a layout. The cache ignores which
 * creature is passed once it is filled.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimClassObelisk.Marks;

/// <summary>
/// A pile of bones built from the creature's own meshes: each skinned mesh under its "Visual" is cut
/// into its loose pieces, the biggest are kept, and they are strewn flat over a circle.
/// </summary>
internal static class BonemassLook
{
    /// <summary>
    /// Because the pieces are sorted largest first, this keeps the biggest ones.
    /// </summary>
    private const int MostPieces = 18;
    /// <summary>
    /// Pieces whose longest side, in the visual's space, is under this are dropped in MakePiece.
    /// </summary>
    private const float LeastPiece = 0.25f;
    private const float BiggestPiece = 0.55f;
    /// <summary>
    /// Share of the pile radius that piece centres may lie within.
    /// </summary>
    private const float StrewnOver = 0.75f;
    private const float PieceSunk = 0.35f;
    /// <summary>
    /// Degrees of random lean either way about x and z.
    /// </summary>
    private const float MostTilt = 12f;
    /// <summary>
    /// Share of a mesh's longest side used as the weld distance; a 2 m mesh gives 0.0002.
    /// </summary>
    private const float WeldShare = 0.0001f;

    /// <summary>The pieces cut from the first creature that had any, kept while their meshes live.</summary>
    private static List<Piece> _pieces;

    /// <summary>What was skipped while cutting, for <see cref="Describe"/>.</summary>
    private static string _cutNote = "not cut yet";

    public static GameObject BonePile(GameObject creature, float radius, float depth, int seed)
    {
        List<Piece> pieces = Pieces(creature);
        if (pieces.Count == 0)
        {
            return null;
        }

        GameObject pile = new GameObject("ecto_bones");

        // The biggest piece is sized to at most this share of the pile's radius.
        float scale = Mathf.Min(1f, radius * BiggestPiece / Mathf.Max(0.01f, Longest(pieces[0].Size)));
        System.Random random = new System.Random(seed);
        int count = Mathf.Min(MostPieces, pieces.Count);
        for (int i = 0; i < count; i++)
        {
            Piece piece = pieces[i];
            GameObject bone = new GameObject(piece.Mesh.name);
            bone.transform.SetParent(pile.transform, false);
            bone.AddComponent<MeshFilter>().sharedMesh = piece.Mesh;
            bone.AddComponent<MeshRenderer>().sharedMaterial = piece.Look;

            Quaternion flat = LieFlat(piece.Size);
            Vector3 laid = flat * piece.Size * scale;
            float angle = (float)random.NextDouble() * 3.1415927f * 2f;
            // Taking the square root of a uniform value spreads the pieces evenly over the disc's
            // area instead of bunching them at the centre.
            float reach = radius * StrewnOver * Mathf.Sqrt((float)random.NextDouble());
            // The lie-flat turn is applied first, then a random yaw and a small lean on top.
            bone.transform.localRotation = Quaternion.Euler(Lean(random), (float)random.NextDouble() * 360f, Lean(random)) * flat;
            bone.transform.localScale = Vector3.one * scale;
            bone.transform.localPosition = new Vector3(
                Mathf.Cos(angle) * reach,
                depth + Mathf.Abs(laid.y) * 0.15f,
                Mathf.Sin(angle) * reach);
        }

        return pile;
    }

    /// <summary>A one-line account of what the cut found, for the log.</summary>
    public static string Describe(GameObject creature)
    {
        List<Piece> pieces = Pieces(creature);
        List<string> parts = new List<string> { _cutNote, pieces.Count + " pieces" };
        for (int i = 0; i < pieces.Count && i < 24; i++)
        {
            parts.Add(pieces[i].Mesh.name + " " + pieces[i].Size.ToString("F2"));
        }

        return string.Join(" | ", parts.ToArray());
    }

    private static List<Piece> Pieces(GameObject creature)
    {
        // _pieces is only ever set to a non-empty list, so [0] exists. A destroyed first mesh
        // forces a fresh cut.
        if (_pieces != null && _pieces[0].Mesh != null)
        {
            return _pieces;
        }

        Transform visual = creature != null ? creature.transform.Find("Visual") : null;
        if (visual == null)
        {
            // No "Visual" child means no pieces, and nothing is cached.
            return new List<Piece>();
        }

        List<Piece> pieces = new List<Piece>();
        List<string> skipped = new List<string>();
        foreach (SkinnedMeshRenderer skin in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            Mesh mesh = skin.sharedMesh;
            if (mesh == null || !LimpRig.ActiveInPrefab(skin.transform, visual))
            {
                continue;
            }

            // Vertices are read on the CPU in CutMesh, which needs a readable mesh.
            if (!mesh.isReadable)
            {
                skipped.Add(skin.name + " not readable");
                continue;
            }

            Vector3 size = skin.transform.lossyScale;
            // CutMesh scales vertices by lossyScale but turns normals and tangents by rotation
            // alone, which is only right for an even, positive scale.
            if (size.x <= 0f || !Mathf.Approximately(size.x, size.y) || !Mathf.Approximately(size.y, size.z))
            {
                skipped.Add(skin.name + " not evenly sized");
                continue;
            }

            CutMesh(skin, visual, pieces);
        }

        // Biggest first.
        pieces.Sort((a, b) => Longest(b.Size).CompareTo(Longest(a.Size)));
        _cutNote = skipped.Count > 0 ? string.Join(", ", skipped.ToArray()) : "all meshes read";
        // An empty result isn't cached, so a later call tries again.
        _pieces = pieces.Count > 0 ? pieces : null;
        return pieces;
    }

    /// <summary>Cuts each non-mud sub-mesh of a skin, in the visual's space, into its loose pieces.</summary>
    private static void CutMesh(SkinnedMeshRenderer skin, Transform visual, List<Piece> pieces)
    {
        Mesh mesh = skin.sharedMesh;
        // Only rotation and scale carry over; translation is dropped because MakePiece re-centres
        // each piece anyway.
        Quaternion turn = Quaternion.Inverse(visual.rotation) * skin.transform.rotation;
        Matrix4x4 toVisual = Matrix4x4.TRS(Vector3.zero, turn, skin.transform.lossyScale);
        // Unity returns copies of these arrays, so rewriting them leaves the shared mesh
        // unchanged.
        Vector3[] corners = mesh.vertices;
        Vector3[] normals = mesh.normals;
        Vector2[] uv = mesh.uv;
        Vector4[] tangents = mesh.tangents;
        // Positions are packed as x, y, z triples for MeshPieces.PieceOfTriangle.
        float[] flatCorners = new float[corners.Length * 3];
        // The bounds start from the first vertex so that the origin isn't wrongly enclosed.
        Bounds bounds = default(Bounds);
        for (int i = 0; i < corners.Length; i++)
        {
            corners[i] = toVisual.MultiplyPoint3x4(corners[i]);
            flatCorners[i * 3] = corners[i].x;
            flatCorners[i * 3 + 1] = corners[i].y;
            flatCorners[i * 3 + 2] = corners[i].z;
            if (i == 0)
            {
                bounds = new Bounds(corners[i], Vector3.zero);
            }
            else
            {
                bounds.Encapsulate(corners[i]);
            }

            // Normals and tangents may be shorter than the vertices, or empty, when the mesh lacks
            // them.
            if (i < normals.Length)
            {
                normals[i] = turn * normals[i];
            }

            if (i < tangents.Length)
            {
                Vector3 tangent = turn * new Vector3(tangents[i].x, tangents[i].y, tangents[i].z);
                // w keeps the tangent's handedness sign, which the turn must not change.
                tangents[i] = new Vector4(tangent.x, tangent.y, tangent.z, tangents[i].w);
            }
        }

        float weld = Longest(bounds.size) * WeldShare;
        Material[] looks = skin.sharedMaterials;
        // Sub-meshes without a material slot are skipped, along with mud materials.
        for (int sub = 0; sub < mesh.subMeshCount && sub < looks.Length; sub++)
        {
            if (looks[sub] == null || IsMud(looks[sub]))
            {
                continue;
            }

            int[] triangles = mesh.GetTriangles(sub);
            // pieceOf holds one piece index per triangle, which is why triangle t's corners are at
            // t·3 to t·3+2.
            int[] pieceOf = MeshPieces.PieceOfTriangle(triangles, flatCorners, weld);
            List<int>[] groups = new List<int>[MeshPieces.Count(pieceOf)];
            for (int t = 0; t < pieceOf.Length; t++)
            {
                List<int> group = groups[pieceOf[t]] ?? (groups[pieceOf[t]] = new List<int>());
                group.Add(triangles[t * 3]);
                group.Add(triangles[t * 3 + 1]);
                group.Add(triangles[t * 3 + 2]);
            }

            for (int g = 0; g < groups.Length; g++)
            {
                Piece piece = MakePiece(skin.name + "_" + sub + "_" + g, groups[g], corners, normals, uv, tangents, looks[sub]);
                if (piece != null)
                {
                    pieces.Add(piece);
                }
            }
        }
    }

    /// <summary>A mesh of its own for one piece, centred on itself; too small a piece gives none.</summary>
    private static Piece MakePiece(string name, List<int> triangles, Vector3[] corners, Vector3[] normals, Vector2[] uv, Vector4[] tangents, Material look)
    {
        // Maps original vertex indices to new ones in the order first seen, so each piece holds
        // only the vertices its triangles use.
        Dictionary<int, int> newIndex = new Dictionary<int, int>();
        List<int> used = new List<int>();
        Bounds bounds = new Bounds(corners[triangles[0]], Vector3.zero);
        foreach (int corner in triangles)
        {
            if (!newIndex.ContainsKey(corner))
            {
                newIndex[corner] = used.Count;
                used.Add(corner);
                bounds.Encapsulate(corners[corner]);
            }
        }

        // Checked before any arrays are built, so small fragments cost nothing more.
        if (Longest(bounds.size) < LeastPiece)
        {
            return null;
        }

        Vector3[] pieceCorners = new Vector3[used.Count];
        // An attribute is copied only when the source covers every vertex; otherwise it is left
        // out (normals are then recalculated).
        Vector3[] pieceNormals = normals.Length == corners.Length ? new Vector3[used.Count] : null;
        Vector2[] pieceUv = uv.Length == corners.Length ? new Vector2[used.Count] : null;
        Vector4[] pieceTangents = tangents.Length == corners.Length ? new Vector4[used.Count] : null;
        for (int i = 0; i < used.Count; i++)
        {
            // Centring on the bounds puts each bone's pivot at its middle, so BonePile's position
            // and rotation act about that centre.
            pieceCorners[i] = corners[used[i]] - bounds.center;
            if (pieceNormals != null)
            {
                pieceNormals[i] = normals[used[i]];
            }

            if (pieceUv != null)
            {
                pieceUv[i] = uv[used[i]];
            }

            if (pieceTangents != null)
            {
                pieceTangents[i] = tangents[used[i]];
            }
        }

        int[] pieceTriangles = new int[triangles.Count];
        for (int i = 0; i < triangles.Count; i++)
        {
            pieceTriangles[i] = newIndex[triangles[i]];
        }

        // DontUnloadUnusedAsset keeps the mesh from being unloaded while unused, so the static
        // cache stays valid.
        Mesh mesh = new Mesh { name = "vwc_bone_" + name, hideFlags = HideFlags.DontUnloadUnusedAsset };
        // 16-bit indices stop at 65535, so larger pieces switch to 32-bit before the triangles are
        // set.
        if (used.Count > 65000)
        {
            mesh.indexFormat = IndexFormat.UInt32;
        }

        // Vertices go in before triangles because Unity checks triangle indices against the vertex
        // count.
        mesh.vertices = pieceCorners;
        if (pieceNormals != null)
        {
            mesh.normals = pieceNormals;
        }

        if (pieceUv != null)
        {
            mesh.uv = pieceUv;
        }

        if (pieceTangents != null)
        {
            mesh.tangents = pieceTangents;
        }

        mesh.triangles = pieceTriangles;
        if (pieceNormals == null)
        {
            mesh.RecalculateNormals();
        }

        mesh.RecalculateBounds();
        // Size is the unscaled box in the visual's space, which is used for sorting, filtering and
        // BonePile's scale.
        return new Piece { Mesh = mesh, Look = look, Size = bounds.size };
    }

    /// <summary>Turns the piece so its thinnest side is up.</summary>
    private static Quaternion LieFlat(Vector3 size)
    {
        // A 90° turn about z brings x upright, and one about x brings z upright. Otherwise y is
        // already the thinnest. Ties favour x, then z.
        if (size.x <= size.y && size.x <= size.z)
        {
            return Quaternion.Euler(0f, 0f, 90f);
        }

        if (size.z <= size.y && size.z <= size.x)
        {
            return Quaternion.Euler(90f, 0f, 0f);
        }

        return Quaternion.identity;
    }

    private static float Lean(System.Random random) =>
        ((float)random.NextDouble() * 2f - 1f) * MostTilt;

    private static float Longest(Vector3 size) =>
        Mathf.Max(size.x, Mathf.Max(size.y, size.z));

    /// <summary>
    /// Any material whose name contains "mud", in any case, is left out of the cut.
    /// </summary>
    private static bool IsMud(Material look) =>
        look != null && look.name.IndexOf("mud", System.StringComparison.OrdinalIgnoreCase) >= 0;

    private sealed class Piece
    {
        public Mesh Mesh;
        public Material Look;
        public Vector3 Size;
    }
}
