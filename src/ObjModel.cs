/*
 * Reads a Wavefront OBJ text file line by line into a Unity Mesh. The v, vt and vn lines fill
 * lookup lists, usemtl picks or creates a submesh, and each f line turns its vertex tokens into
 * shared mesh vertices and fan triangles in the current submesh. Positions and normals are
 * mirrored on X as they are read, and each triangle's winding is checked against its vertex
 * normals. The returned materialNames list lines up index for index with the submeshes, so callers
 * can match materials to submesh numbers. ExtractSubmesh, LoadTexture and AssetPath split the
 * mesh, load images and locate the bundled assets folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace EnemyTransform
{
    // Minimal Wavefront OBJ loader: positions, UVs, normals, one submesh per material.
    internal static class ObjModel
    {
        public static Mesh Load(string path, out List<string> materialNames)
        {
            // The invariant culture makes "0.5" parse the same way whatever decimal separator the
            // system uses.
            CultureInfo inv = CultureInfo.InvariantCulture;
            var positions = new List<Vector3>();
            var texCoords = new List<Vector2>();
            var normals = new List<Vector3>();
            var meshVertices = new List<Vector3>();
            var meshUvs = new List<Vector2>();
            var meshNormals = new List<Vector3>();
            var submeshes = new List<List<int>>();
            materialNames = new List<string>();
            var vertexLookup = new Dictionary<string, int>();
            List<int> current = null;
            int flipped = 0;

            foreach (string raw in File.ReadLines(path))
            {
                string line = raw.Trim();
                // A line shorter than two characters cannot hold a keyword and a value, and lines
                // starting with # are comments.
                if (line.Length < 2 || line[0] == '#')
                    continue;
                // A null separator splits on any whitespace, and removing empty entries keeps
                // repeated spaces or tabs from creating blank fields.
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

                if (parts[0] == "v")
                {
                    // Mirror X: OBJ is right-handed, Unity left-handed.
                    positions.Add(new Vector3(-float.Parse(parts[1], inv), float.Parse(parts[2], inv), float.Parse(parts[3], inv)));
                }
                else if (parts[0] == "vt")
                {
                    texCoords.Add(new Vector2(float.Parse(parts[1], inv), float.Parse(parts[2], inv)));
                }
                else if (parts[0] == "vn")
                {
                    // Normals are mirrored on X too, so they match the mirrored positions.
                    normals.Add(new Vector3(-float.Parse(parts[1], inv), float.Parse(parts[2], inv), float.Parse(parts[3], inv)));
                }
                else if (parts[0] == "usemtl")
                {
                    // A repeated material name reuses its earlier submesh, so faces of one
                    // material end up together and materialNames index i is always submesh i.
                    int material = materialNames.IndexOf(parts[1]);
                    if (material < 0)
                    {
                        materialNames.Add(parts[1]);
                        submeshes.Add(new List<int>());
                        material = submeshes.Count - 1;
                    }
                    current = submeshes[material];
                }
                else if (parts[0] == "f")
                {
                    // Faces that come before any usemtl go into a submesh named "default".
                    if (current == null)
                    {
                        materialNames.Add("default");
                        current = new List<int>();
                        submeshes.Add(current);
                    }

                    int[] face = new int[parts.Length - 1];
                    for (int i = 1; i < parts.Length; i++)
                    {
                        int vertex;
                        // The raw token, such as "3/1/2", is the key, so a repeated combination of
                        // position, UV and normal shares one vertex, while "3/1/2" and "3/2/2"
                        // become two separate vertices.
                        if (!vertexLookup.TryGetValue(parts[i], out vertex))
                        {
                            string[] refs = parts[i].Split('/');
                            // OBJ indices start at 1, hence the − 1.
                            meshVertices.Add(positions[int.Parse(refs[0]) - 1]);
                            // A missing or empty UV reference, as in "3//2", gives (0, 0), and a
                            // missing normal gives straight up.
                            meshUvs.Add(refs.Length > 1 && refs[1].Length > 0 ? texCoords[int.Parse(refs[1]) - 1] : Vector2.zero);
                            meshNormals.Add(refs.Length > 2 && refs[2].Length > 0 ? normals[int.Parse(refs[2]) - 1] : Vector3.up);
                            vertex = meshVertices.Count - 1;
                            vertexLookup[parts[i]] = vertex;
                        }
                        face[i - 1] = vertex;
                    }

                    // Fan triangulation; turn each triangle to face along its normals.
                    for (int i = 1; i + 1 < face.Length; i++)
                    {
                        // For example, a quad a b c d gives (a, c, b) then (a, d, c), and a
                        // triangle gives only (a, c, b).
                        int first = face[0];
                        int second = face[i + 1];
                        int third = face[i];
                        Vector3 cross = Vector3.Cross(meshVertices[second] - meshVertices[first], meshVertices[third] - meshVertices[first]);
                        Vector3 normalSum = meshNormals[first] + meshNormals[second] + meshNormals[third];
                        // The cross product of the two edges is the face normal for this order.
                        // When it points against the sum of the three vertex normals, second and
                        // third are swapped to reverse the triangle.
                        if (Vector3.Dot(cross, normalSum) < 0f)
                        {
                            int swap = third;
                            third = second;
                            second = swap;
                            // Counted only for the log line below.
                            flipped++;
                        }
                        current.Add(first);
                        current.Add(second);
                        current.Add(third);
                    }
                }
            }

            Mesh mesh = new Mesh();
            mesh.name = Path.GetFileNameWithoutExtension(path);
            // 16-bit indices cannot address more than 65535 vertices, so larger meshes switch to
            // 32-bit.
            if (meshVertices.Count > 65000)
                mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(meshVertices);
            mesh.SetUVs(0, meshUvs);
            mesh.SetNormals(meshNormals);
            // Each submesh gets its own index list, and all of them share the same vertex arrays.
            mesh.subMeshCount = submeshes.Count;
            for (int i = 0; i < submeshes.Count; i++)
                mesh.SetTriangles(submeshes[i], i);
            mesh.RecalculateBounds();
            if (flipped > 0)
                Plugin.Log.LogInfo(string.Format("{0}: fixed winding on {1} triangles", mesh.name, flipped));
            return mesh;
        }

        public static Mesh ExtractSubmesh(Mesh src, int index)
        {
            Mesh mesh = new Mesh();
            mesh.name = src.name + "_" + index;
            // Copies the whole vertex arrays but only one submesh's triangles, placed as submesh
            // 0. The index format is kept so the original indices still fit.
            mesh.indexFormat = src.indexFormat;
            mesh.SetVertices(src.vertices);
            mesh.SetNormals(src.normals);
            mesh.SetUVs(0, src.uv);
            mesh.SetTriangles(src.GetTriangles(index), 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        public static Texture2D LoadTexture(string path)
        {
            // The 2×2 size is a placeholder, and LoadImage replaces it with the image's own size.
            // Point filtering keeps pixel edges sharp, and clamping stops edge texels from
            // wrapping around.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            texture.LoadImage(File.ReadAllBytes(path));
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            return texture;
        }

        public static string AssetPath(string file)
        {
            // Resolves files in an assets folder beside the loaded plugin assembly.
            return Path.Combine(Path.GetDirectoryName(typeof(ObjModel).Assembly.Location), "assets", file);
        }
    }
}
