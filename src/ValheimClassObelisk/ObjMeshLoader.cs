/*
 * Turns Wavefront OBJ text into Unity meshes, one ObjPart per material section. Parse walks the
 * lines, gathers positions, texcoords and normals into shared lists, and hands each face line to
 * AddFace. AddFace copies the referenced values into the current part, replaces the UVs with a box
 * projection from the face normal, and fans the face into triangles. ObjPart keeps its vertex, UV
 * and normal lists the same length, so Build can pass them straight to a Mesh with white vertex
 * colours. ReadResource supplies the text from an embedded assembly resource.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ValheimClassObelisk
{
    internal sealed class ObjPart
    {
        /// <summary>
        /// Vertices, UVs and normals are added once per face corner, so the same index in each list
        /// refers to the same corner; corners are not shared between faces.
        /// </summary>
        internal string MaterialName;
        internal readonly List<Vector3> Vertices = new List<Vector3>();
        internal readonly List<Vector2> Uvs = new List<Vector2>();
        internal readonly List<Vector3> Normals = new List<Vector3>();
        internal readonly List<int> Triangles = new List<int>();

        internal Mesh Build()
        {
            Mesh mesh = new Mesh();
            mesh.name = "ObeliskPart";
            mesh.SetVertices(Vertices);
            // UVs and normals are only set when their counts match the vertices; otherwise normals
            // are recalculated after bounds.
            if (Uvs.Count == Vertices.Count)
            {
                mesh.SetUVs(0, Uvs);
            }
            if (Normals.Count == Vertices.Count)
            {
                mesh.SetNormals(Normals);
            }
            // Submesh 0 takes every triangle; the true argument recalculates bounds as they are
            // set.
            mesh.SetTriangles(Triangles, 0, true);
            // Every vertex gets white, so a shader that multiplies by vertex colour shows the
            // texture unchanged.
            Color[] palette = new Color[Vertices.Count];
            for (int i = 0; i < palette.Length; i++)
            {
                palette[i] = Color.white;
            }
            mesh.colors = palette;
            mesh.RecalculateBounds();
            if (Normals.Count != Vertices.Count)
            {
                mesh.RecalculateNormals();
            }
            return mesh;
        }

        // UVs are metres projected onto the face plane, so textures keep a constant size.
        private const float UvTilesPerMetre = 1.0f;

        // One UV per vertex from its own face normal, so every straight-edged face is read face-on.
        internal static Vector2 BoxUv(Vector3 normal, Vector3 position, float scale)
        {
            float ax = Mathf.Abs(normal.x);
            float ay = Mathf.Abs(normal.y);
            float az = Mathf.Abs(normal.z);

            float u;
            float v;
            // The axis with the largest normal component picks the projection plane, with z
            // winning ties over x and y, and x over y; e.g. normal (0, 0, 1) maps (x, y), (1, 0,
            // 0) maps (z, y) and (0.6, 0.8, 0) maps (x, z).
            if (az >= ax && az >= ay)
            {
                u = position.x;
                v = position.y;
            }
            else if (ax >= ay)
            {
                u = position.z;
                v = position.y;
            }
            else
            {
                u = position.x;
                v = position.z;
            }
            // With scale 1, one UV unit spans one metre of position, so the texture repeats once
            // per metre.
            return new Vector2(u * UvTilesPerMetre * scale, v * UvTilesPerMetre * scale);
        }
    }

    // Minimal Wavefront OBJ reader for this model: positions, texcoords, normals, triangles.
    internal static class ObjMeshLoader
    {
        internal static List<ObjPart> Parse(string text)
        {
            // Positions, UVs and normals are shared by all parts, since OBJ face indices count
            // over the whole file.
            List<Vector3> positions = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<Vector3> normals = new List<Vector3>();
            List<ObjPart> parts = new List<ObjPart>();
            ObjPart current = null;

            // Splitting on newline and then trimming also strips carriage returns, so CRLF files
            // parse the same.
            string[] lines = text.Split('\n');
            for (int li = 0; li < lines.Length; li++)
            {
                string line = lines[li].Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }

                string[] tokens = line.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length == 0)
                {
                    continue;
                }

                // Lines with any other keyword, such as objects, groups or smoothing, are ignored.
                switch (tokens[0])
                {
                    case "v":
                        positions.Add(new Vector3(ParseFloat(tokens, 1), ParseFloat(tokens, 2), ParseFloat(tokens, 3)));
                        break;
                    case "vt":
                        uvs.Add(new Vector2(ParseFloat(tokens, 1), ParseFloat(tokens, 2)));
                        break;
                    case "vn":
                        normals.Add(new Vector3(ParseFloat(tokens, 1), ParseFloat(tokens, 2), ParseFloat(tokens, 3)));
                        break;
                    // Every usemtl line starts a new part, even when it names a material already
                    // seen; a missing name becomes default.
                    case "usemtl":
                        current = new ObjPart();
                        current.MaterialName = tokens.Length > 1 ? tokens[1] : "default";
                        parts.Add(current);
                        break;
                    case "f":
                        // Faces that come before any usemtl go into a default part.
                        if (current == null)
                        {
                            current = new ObjPart { MaterialName = "default" };
                            parts.Add(current);
                        }
                        AddFace(current, tokens, positions, uvs, normals);
                        break;
                }
            }

            return parts;
        }

        private static float ParseFloat(string[] tokens, int index)
        {
            // Missing or unparsable numbers read as 0; the invariant culture keeps the dot as the
            // decimal separator whatever the system locale.
            if (index >= tokens.Length)
            {
                return 0f;
            }
            float value;
            return float.TryParse(tokens[index], NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0f;
        }

        private static void AddFace(ObjPart part, string[] tokens, List<Vector3> positions, List<Vector2> uvs, List<Vector3> normals)
        {
            int first = part.Vertices.Count;
            for (int t = 1; t < tokens.Length; t++)
            {
                // Each corner is v, v/vt, v//vn or v/vt/vn; an empty or absent slot resolves to -1
                // and the corner gets a zero UV or normal.
                string[] refs = tokens[t].Split('/');
                int pi = ResolveIndex(refs.Length > 0 ? refs[0] : null, positions.Count);
                int ti = ResolveIndex(refs.Length > 1 ? refs[1] : null, uvs.Count);
                int ni = ResolveIndex(refs.Length > 2 ? refs[2] : null, normals.Count);
                // A corner whose position index is out of range stops the face at that corner.
                if (pi < 0 || pi >= positions.Count)
                {
                    return;
                }
                part.Vertices.Add(positions[pi]);
                part.Uvs.Add(ti >= 0 && ti < uvs.Count ? uvs[ti] : Vector2.zero);
                part.Normals.Add(ni >= 0 && ni < normals.Count ? normals[ni] : Vector3.zero);
            }

            // Box-projected UVs replace any UVs from the file whenever the face has three or more
            // corners, and corners without a normal from the file take the face's.
            if (part.Vertices.Count - first >= 3)
            {
                Vector3 p0 = part.Vertices[first];
                Vector3 p1 = part.Vertices[first + 1];
                Vector3 p2 = part.Vertices[first + 2];
                // The face normal comes from the first three corners; if they are collinear the
                // cross product is near zero and the UVs and normals stay as read.
                Vector3 faceNormal = Vector3.Cross(p1 - p0, p2 - p0);
                if (faceNormal.sqrMagnitude > 1e-12f)
                {
                    faceNormal.Normalize();
                    for (int v = first; v < part.Vertices.Count; v++)
                    {
                        part.Uvs[v] = ObjPart.BoxUv(faceNormal, part.Vertices[v], 1f);
                        if (part.Normals[v] == Vector3.zero)
                        {
                            part.Normals[v] = faceNormal;
                        }
                    }
                }
            }

            // Fans out from the first corner: a quad (f plus four tokens) gives (0,1,2) and
            // (0,2,3), offset by first, and a triangle gives one.
            for (int i = 2; i < tokens.Length - 1; i++)
            {
                part.Triangles.Add(first);
                part.Triangles.Add(first + i - 1);
                part.Triangles.Add(first + i);
            }

            // Pads UVs and normals up to the vertex count, so the three lists stay aligned.
            while (part.Uvs.Count < part.Vertices.Count)
            {
                part.Uvs.Add(Vector2.zero);
            }
            while (part.Normals.Count < part.Vertices.Count)
            {
                part.Normals.Add(Vector3.up);
            }
        }

        // OBJ indices are 1-based; negative indices are relative to the end of the list.
        private static int ResolveIndex(string token, int count)
        {
            if (string.IsNullOrEmpty(token))
            {
                return -1;
            }
            int raw;
            if (!int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out raw))
            {
                return -1;
            }
            // e.g. 3 gives 2, and -1 with 10 entries gives 9, the last one; 0 gives count, which
            // the callers reject as out of range.
            return raw > 0 ? raw - 1 : count + raw;
        }

        internal static string ReadResource(Assembly assembly, string resourceName)
        {
            // Returns null when the assembly has no resource by that name; StreamReader reads the
            // text as UTF-8 and honours a byte-order mark.
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return null;
                }
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
