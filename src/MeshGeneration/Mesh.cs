using System.Collections.Generic;
using OpenTK;

namespace MeshGeneration
{
    internal partial class MeshTools
    {
        internal partial class Mesh
        {
            /// <summary>
            /// Rebuilds Edges from the triangles: every edge that only one triangle uses, and every
            /// edge shared by two triangles whose normals' dot product is below the threshold.
            /// Triangles keep their own corners, so edges are matched by corner position.
            /// </summary>
            internal void ComputeEdges(float threshold)
            {
                Dictionary<(Vector3, Vector3), List<Triangle>> users = new Dictionary<(Vector3, Vector3), List<Triangle>>();
                foreach (Triangle T in Triangles)
                {
                    Vector3[] corners = { T.Vertex0, T.Vertex1, T.Vertex2 };
                    for (int i = 0; i < 3; i++)
                    {
                        Vector3 start = corners[i];
                        Vector3 end = corners[(i + 1) % 3];
                        // The key is the same whichever way round the triangle runs along it.
                        var key = Before(start, end) ? (start, end) : (end, start);
                        if (!users.TryGetValue(key, out List<Triangle> list))
                        {
                            users[key] = list = new List<Triangle>();
                        }
                        list.Add(T);
                    }
                }
                Edges = new List<Edge>();
                foreach (var pair in users)
                {
                    if (pair.Value.Count == 1 || Vector3.Dot(pair.Value[0].Normal, pair.Value[1].Normal) < threshold)
                    {
                        Edges.Add(new Edge { Start = pair.Key.Item1, End = pair.Key.Item2 });
                    }
                }
            }

            private static bool Before(Vector3 a, Vector3 b)
            {
                return a.X != b.X ? a.X < b.X : a.Y != b.Y ? a.Y < b.Y : a.Z < b.Z;
            }
        }
    }
}
