// Stand-in for Dummiesman.OBJLoader (the runtime OBJ importer, in the project's three-argument form): reads the
// vertices and faces of a Wavefront OBJ text into FakeUnity game objects, one per `o`/`g` object of the file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.EntityComponent3D;

namespace Dummiesman
{
    /// <summary>
    /// Loads Wavefront OBJ files into game objects.
    /// </summary>
    public class OBJLoader
    {
        /// <summary>
        /// Reads an OBJ text and puts under the holder one game object per `o` or `g` object that has faces (faces before
        /// any of them make an object named "default"), named after it, on a Godot MeshInstance3D node, with a MeshFilter
        /// whose mesh holds the object's vertices (in Unity's convention: z mirrored) and triangles (a polygon is a fan),
        /// and a MeshRenderer, whose material is unshaded when the object is not affected by light.
        /// </summary>
        public void Load(Stream input, GameObject holder, bool affectedByLight)
        {
            List<Vector3> positions = new List<Vector3>();
            List<KeyValuePair<string, List<int[]>>> objects = new List<KeyValuePair<string, List<int[]>>>();
            StreamReader reader = new StreamReader(input);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    continue;
                }
                if (parts[0] == "v")
                {
                    positions.Add(new Vector3(ParseFloat(parts[1]), ParseFloat(parts[2]), -ParseFloat(parts[3])));
                }
                else if (parts[0] == "o" || parts[0] == "g")
                {
                    objects.Add(new KeyValuePair<string, List<int[]>>(parts.Length > 1 ? string.Join(" ", parts, 1, parts.Length - 1) : "default", new List<int[]>()));
                }
                else if (parts[0] == "f")
                {
                    if (objects.Count == 0)
                    {
                        objects.Add(new KeyValuePair<string, List<int[]>>("default", new List<int[]>()));
                    }
                    int[] face = new int[parts.Length - 1];
                    for (int i = 1; i < parts.Length; i++)
                    {
                        int index = int.Parse(parts[i].Split('/')[0], CultureInfo.InvariantCulture);
                        face[i - 1] = index < 0 ? positions.Count + index : index - 1;
                    }
                    objects[objects.Count - 1].Value.Add(face);
                }
            }

            foreach (KeyValuePair<string, List<int[]>> obj in objects)
            {
                if (obj.Value.Count > 0)
                {
                    CreateObject(obj.Key, obj.Value, positions, holder, affectedByLight);
                }
            }
        }

        private static void CreateObject(string name, List<int[]> faces, List<Vector3> positions, GameObject holder, bool affectedByLight)
        {
            Dictionary<int, int> localIndices = new Dictionary<int, int>();
            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            foreach (int[] face in faces)
            {
                for (int i = 1; i + 1 < face.Length; i++)
                {
                    // the mirrored z turns the winding round
                    triangles.Add(LocalIndex(face[0], localIndices, vertices, positions));
                    triangles.Add(LocalIndex(face[i + 1], localIndices, vertices, positions));
                    triangles.Add(LocalIndex(face[i], localIndices, vertices, positions));
                }
            }

            global::Godot.MeshInstance3D node = new global::Godot.MeshInstance3D();
            node.Name = name;
            if (!affectedByLight)
            {
                node.MaterialOverride = new global::Godot.StandardMaterial3D { ShadingMode = global::Godot.BaseMaterial3D.ShadingModeEnum.Unshaded };
            }
            GameObject go = new GameObject();
            go.BuildFromGodotNode3D(go, node);
            go.name = name;
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = vertices.ToArray(), triangles = triangles.ToArray() };
            go.AddComponent<MeshRenderer>();
            go.transform.parent = holder.transform;
        }

        private static int LocalIndex(int index, Dictionary<int, int> localIndices, List<Vector3> vertices, List<Vector3> positions)
        {
            if (!localIndices.TryGetValue(index, out int local))
            {
                local = vertices.Count;
                localIndices[index] = local;
                vertices.Add(positions[index]);
            }
            return local;
        }

        private static float ParseFloat(string value)
        {
            return float.Parse(value, CultureInfo.InvariantCulture);
        }
    }
}
