/*
 * Builds, loads and transforms triangle meshes held as plain lists of Triangle and Edge objects.
 * Two generators turn a 2D profile into geometry around one axis: RevolveProfileWithArcs sweeps
 * each profile point through a full turn to make triangles, and RevolveProfileLines draws a circle
 * of edges at each point; both take CalcArcInterpolation's sampled arcs. LoadMesh reads a binary
 * STL from disk or from an embedded resource, or else a text STL, and then applies the part
 * placement in a fixed order: scale, rotate, center, translate. Every transform edits the Mesh
 * passed to it in place, and the Min/Max helpers supply the extents that centering needs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using OpenTK;
using System.Reflection;
using BeldeNia;

namespace MeshGeneration
{
    internal partial class MeshTools
    {
        internal partial class Mesh
        {
            /// <summary>
            /// Starts empty. Generators and loaders only append to it, and transforms rewrite each
            /// element's vertices where it stands.
            /// </summary>
            internal List<Triangle> Triangles = new List<Triangle>();
            /// <summary>
            /// Line segments kept apart from the triangles. Translate, Rotate, Scale, the swaps and
            /// the mirrors move them in step with the triangles, but the Min/Max extents never read
            /// them.
            /// </summary>
            internal List<Edge> Edges = new List<Edge>();
        }

        /// <summary>
        /// A single facet. Its three corners are stored directly, with no shared vertex indices, so
        /// neighbouring triangles hold their own copies of common points.
        /// </summary>
        internal class Triangle
        {
            internal Vector3 Vertex0 = new Vector3(0, 0, 0);
            internal Vector3 Vertex1 = new Vector3(0, 0, 0);
            internal Vector3 Vertex2 = new Vector3(0, 0, 0);
            internal Vector3 Normal = new Vector3(0, 0, 0);
            /// <summary>
            /// Holds valid values only after UpdateBounds runs. None of the transforms in this
            /// class calls it, so after a move these boxes describe the old position until
            /// UpdateBounds is called again.
            /// </summary>
            internal Vector3 BoundsMin = new Vector3(0, 0, 0);
            internal Vector3 BoundsMax = new Vector3(0, 0, 0);

            /// <summary>
            /// Vector3 is a struct, so MemberwiseClone copies every vertex and the normal by value.
            /// The clone can be read after the original is overwritten.
            /// </summary>
            internal Triangle Copy()
            {
                return (Triangle)MemberwiseClone();
            }
            /// <summary>
            /// The normal is the cross product of (Vertex1 - Vertex0) and (Vertex2 - Vertex0),
            /// brought to unit length. Corners that run counter-clockwise when seen from the
            /// normal's side follow the right-hand rule. A zero-area triangle gives a zero cross
            /// product, which has no unit direction.
            /// </summary>
            internal void ComputeNormal()
            {
                Vector3 v1 = new Vector3(Vertex1[0] - Vertex0[0], Vertex1[1] - Vertex0[1], Vertex1[2] - Vertex0[2]);
                Vector3 v2 = new Vector3(Vertex2[0] - Vertex0[0], Vertex2[1] - Vertex0[1], Vertex2[2] - Vertex0[2]);
                Normal = Vector3.Cross(v1, v2);
                Normal.Normalize();
            }
            /// <summary>
            /// Takes the per-axis minimum and maximum over the three corners. For corners (0,5,1),
            /// (2,-1,1) and (1,0,3) this gives BoundsMin (0,-1,1) and BoundsMax (2,5,3).
            /// </summary>
            internal void UpdateBounds()
            {
                BoundsMin[0] = Math.Min(Math.Min(Vertex0[0], Vertex1[0]), Vertex2[0]);
                BoundsMin[1] = Math.Min(Math.Min(Vertex0[1], Vertex1[1]), Vertex2[1]);
                BoundsMin[2] = Math.Min(Math.Min(Vertex0[2], Vertex1[2]), Vertex2[2]);
                BoundsMax[0] = Math.Max(Math.Max(Vertex0[0], Vertex1[0]), Vertex2[0]);
                BoundsMax[1] = Math.Max(Math.Max(Vertex0[1], Vertex1[1]), Vertex2[1]);
                BoundsMax[2] = Math.Max(Math.Max(Vertex0[2], Vertex1[2]), Vertex2[2]);
            }

        }

        /// <summary>
        /// A segment from Start to End. RevolveProfileLines creates these, and the transforms move
        /// both ends.
        /// </summary>
        internal class Edge
        {
            internal Vector3 Start = new Vector3(0, 0, 0);
            internal Vector3 End = new Vector3(0, 0, 0);

            /// <summary>
            /// As with Triangle.Copy, both ends are structs, so they are copied by value.
            /// </summary>
            internal Edge Copy()
            {
                return (Edge)MemberwiseClone();
            }
        }

        #region "Creates"

        /// <summary>
        /// Each profile entry's P.X is a radius and P.Y a position along the axis. Each pair
        /// L[obj], L[obj+1] is one segment, and L[obj+1].Type chooses a straight piece or an arc
        /// around L[obj+1].C. The type of L[0] is never read, so it serves only as the starting
        /// point. Any other type adds nothing. Resolution is the angular step around the axis and
        /// CenterlineResolution the angular step along an arc, both in radians. Triangles are
        /// appended to A, and nothing already in it is removed.
        /// </summary>
        internal static void RevolveProfileWithArcs(List<ncProfile> L, ref Mesh A, int Axe, float Resolution, float CenterlineResolution)
        {
            Vector3 P1a = new Vector3(0, 0, 0);
            Vector3 P2a = new Vector3(0, 0, 0);
            Vector3 P1b = new Vector3(0, 0, 0);
            Vector3 P2b = new Vector3(0, 0, 0);
            // Gives the number of steps in a half turn. The loops below run 2 * n steps of PI / n
            // each, which is one full turn. For example, Resolution 0.5 gives ceil(12.566) = 13,
            // so 26 steps of about 0.2417 rad.
            int nbrointermediaire = (int)Math.Ceiling(Math.Abs((2 * Math.PI / Resolution)));
            // Runs to Count - 2 because each pass reads the next entry. A list with fewer than two
            // entries produces nothing.
            for (int obj = 0; obj < L.Count - 1; obj++)
            {
                if (L[obj + 1].Type == ncProfile.ProfileType.LineTo)
                {
                    // Each step i covers the slice between angles i*PI/n and (i+1)*PI/n. P1a and
                    // P2a are the start point at those two angles. P1b is the end point at the
                    // later angle and P2b the end point at the earlier one. Together they form one
                    // quad, which is split into two triangles.
                    for (int i = 0; i < 2 * nbrointermediaire; i++)
                    {
                        P1a = new Vector3((float)(L[obj].P.X * Math.Cos(i * 2 * Math.PI / nbrointermediaire / 2)), (float)(L[obj].P.X * Math.Sin(i * 2 * Math.PI / nbrointermediaire / 2)), (float)(L[obj].P.Y));
                        P2a = new Vector3((float)(L[obj].P.X * Math.Cos((i + 1) * 2 * Math.PI / nbrointermediaire / 2)), (float)(L[obj].P.X * Math.Sin((i + 1) * 2 * Math.PI / nbrointermediaire / 2)), (float)(L[obj].P.Y));
                        P1b = new Vector3((float)(L[obj + 1].P.X * Math.Cos((i + 1) * 2 * Math.PI / nbrointermediaire / 2)), (float)(L[obj + 1].P.X * Math.Sin((i + 1) * 2 * Math.PI / nbrointermediaire / 2)), (float)L[obj + 1].P.Y);
                        P2b = new Vector3((float)(L[obj + 1].P.X * Math.Cos(i * 2 * Math.PI / nbrointermediaire / 2)), (float)(L[obj + 1].P.X * Math.Sin(i * 2 * Math.PI / nbrointermediaire / 2)), (float)L[obj + 1].P.Y);
                        // The sweep is built around Z, with the radius in XY and P.Y on Z. Axe 0
                        // maps (x,y,z) to (z,x,y), so the axis becomes X. Axe 1 maps it to
                        // (x,z,y), so the axis becomes Y. Any other value keeps Z.
                        if (Axe == 0)
                        {
                            P1a = new Vector3(P1a[2], P1a[0], P1a[1]);
                            P2a = new Vector3(P2a[2], P2a[0], P2a[1]);
                            P1b = new Vector3(P1b[2], P1b[0], P1b[1]);
                            P2b = new Vector3(P2b[2], P2b[0], P2b[1]);
                        }
                        else if (Axe == 1)
                        {
                            P1a = new Vector3(P1a[0], P1a[2], P1a[1]);
                            P2a = new Vector3(P2a[0], P2a[2], P2a[1]);
                            P1b = new Vector3(P1b[0], P1b[2], P1b[1]);
                            P2b = new Vector3(P2b[0], P2b[2], P2b[1]);
                        }
                        // At a radius of about zero, P1a and P2a land on the same point and this
                        // triangle would have no area. The check skips it, which closes the
                        // surface at the axis with a fan from the other end. The threshold is
                        // 1e-6.
                        if (L[obj].P.X > 0.000001d)
                        {
                            Triangle T = new Triangle();
                            T.Vertex0 = P1a;
                            T.Vertex1 = P2a;
                            T.Vertex2 = P1b;
                            T.Normal = Vector3.Cross(P2a - P1a, P1b - P1a);
                            T.Normal.NormalizeFast();
                            T.ComputeNormal();
                            A.Triangles.Add(T);
                        }

                        // The same test for the far end. At zero radius P1b and P2b coincide, so
                        // only the first triangle of the quad is kept.
                        if (L[obj + 1].P.X > 0.000001d)
                        {
                            Triangle T = new Triangle();
                            T.Vertex0 = P1a;
                            T.Vertex1 = P1b;
                            T.Vertex2 = P2b;
                            T.Normal = Vector3.Cross(P1b - P1a, P2b - P1a);
                            T.Normal.NormalizeFast();
                            T.ComputeNormal();
                            A.Triangles.Add(T);
                        }
                    }
                }
                else if (L[obj + 1].Type == ncProfile.ProfileType.ArcCCWTo || L[obj + 1].Type == ncProfile.ProfileType.ArcCWTo)
                {
                    // ACH is true for counter-clockwise arcs. CalcArcInterpolation uses it to
                    // choose the sweep direction.
                    bool ACH = true;
                    if (L[obj + 1].Type == ncProfile.ProfileType.ArcCWTo)
                        ACH = false;
                    // The arc is sampled in the profile plane: column 0 of each row is the radius
                    // and column 1 the axial position. It runs from L[obj].P to L[obj+1].P around
                    // L[obj+1].C.
                    float[,] InterpArc = CalcArcInterpolation(new Vector3((float)(L[obj + 1].C.X), (float)(L[obj + 1].C.Y), 0), new Vector3((float)(L[obj].P.X), (float)(L[obj].P.Y), 0), new Vector3((float)(L[obj + 1].P.X), (float)(L[obj + 1].P.Y), 0), ACH, CenterlineResolution);
                    // Each pair of consecutive samples is treated like one straight segment and
                    // swept with the same angular steps as above.
                    for (int obj1 = 0; obj1 < InterpArc.GetLength(0) - 1; obj1++)
                    {
                        for (int i = 0; i < 2 * nbrointermediaire; i++)
                        {
                            P1a = new Vector3((float)(InterpArc[obj1, 0] * Math.Cos(i * 2 * Math.PI / nbrointermediaire / 2)), (float)(InterpArc[obj1, 0] * Math.Sin(i * 2 * Math.PI / nbrointermediaire / 2)), InterpArc[obj1, 1]);
                            P2a = new Vector3((float)(InterpArc[obj1, 0] * Math.Cos((i + 1) * 2 * Math.PI / nbrointermediaire / 2)), (float)(InterpArc[obj1, 0] * Math.Sin((i + 1) * 2 * Math.PI / nbrointermediaire / 2)), InterpArc[obj1, 1]);
                            P1b = new Vector3((float)(InterpArc[obj1 + 1, 0] * Math.Cos((i + 1) * 2 * Math.PI / nbrointermediaire / 2)), (float)(InterpArc[obj1 + 1, 0] * Math.Sin((i + 1) * 2 * Math.PI / nbrointermediaire / 2)), InterpArc[obj1 + 1, 1]);
                            P2b = new Vector3((float)(InterpArc[obj1 + 1, 0] * Math.Cos(i * 2 * Math.PI / nbrointermediaire / 2)), (float)(InterpArc[obj1 + 1, 0] * Math.Sin(i * 2 * Math.PI / nbrointermediaire / 2)), InterpArc[obj1 + 1, 1]);
                            if (Axe == 0)
                            {
                                P1a = new Vector3(P1a[2], P1a[0], P1a[1]);
                                P2a = new Vector3(P2a[2], P2a[0], P2a[1]);
                                P1b = new Vector3(P1b[2], P1b[0], P1b[1]);
                                P2b = new Vector3(P2b[2], P2b[0], P2b[1]);
                            }
                            else if (Axe == 1)
                            {
                                P1a = new Vector3(P1a[0], P1a[2], P1a[1]);
                                P2a = new Vector3(P2a[0], P2a[2], P2a[1]);
                                P1b = new Vector3(P1b[0], P1b[2], P1b[1]);
                                P2b = new Vector3(P2b[0], P2b[2], P2b[1]);
                            }

                            // Only the first arc sample coincides with L[obj].P, so the
                            // zero-radius skip applies only when obj1 is 0. Later samples always
                            // get both triangles.
                            if (L[obj].P.X > 0.000001d || obj1 > 0)
                            {
                                Triangle T = new Triangle();
                                T.Vertex0 = P1a;
                                T.Vertex1 = P2a;
                                T.Vertex2 = P1b;
                                T.Normal = Vector3.Cross(P2a - P1a, P1b - P1a);
                                T.Normal.NormalizeFast();
                                T.ComputeNormal();
                                A.Triangles.Add(T);
                            }

                            // GetLength(0) - 2 is the index of the last pair. Only there does the
                            // far sample coincide with L[obj+1].P, so only that pair can drop its
                            // second triangle for zero radius.
                            if (L[obj + 1].P.X > 0.000001d || obj1 < (InterpArc.GetLength(0) - 2))
                            {
                                Triangle T = new Triangle();
                                T.Vertex0 = P1a;
                                T.Vertex1 = P1b;
                                T.Vertex2 = P2b;
                                T.Normal = Vector3.Cross(P1b - P1a, P2b - P1a);
                                T.Normal.NormalizeFast();
                                T.ComputeNormal();
                                A.Triangles.Add(T);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends to A.Edges one closed circle of 2 * n segments for each profile entry after the
        /// first. The circle has radius P.X at axial position P.Y, uses the same step count and
        /// axis remap as RevolveProfileWithArcs, and L[0] gets no circle. Entry types and arc
        /// centres are ignored, and nothing is added to Triangles.
        /// </summary>
        internal static void RevolveProfileLines(List<ncProfile> L, ref Mesh A, int Axe, float Resolution)
        {
            Vector3 P1 = new Vector3(0, 0, 0);
            Vector3 P2 = new Vector3(0, 0, 0);
            int nbrointermediaire = (int)Math.Ceiling(Math.Abs((2 * Math.PI / Resolution)));
            for (int obj = 0; obj < L.Count - 1; obj++)
            {
                for (int i = 0; i < 2 * nbrointermediaire; i++)
                {
                    // P1 and P2 are consecutive points on the circle of L[obj + 1]. The last step
                    // ends at angle 2*PI, where the circle closes back on its first point.
                    P1 = new Vector3((float)(L[obj + 1].P.X * Math.Cos(i * 2 * Math.PI / nbrointermediaire / 2)), (float)(L[obj + 1].P.X * Math.Sin(i * 2 * Math.PI / nbrointermediaire / 2)), (float)L[obj + 1].P.Y);
                    P2 = new Vector3((float)(L[obj + 1].P.X * Math.Cos((i + 1) * 2 * Math.PI / nbrointermediaire / 2)), (float)(L[obj + 1].P.X * Math.Sin((i + 1) * 2 * Math.PI / nbrointermediaire / 2)), (float)L[obj + 1].P.Y);
                    if (Axe == 0)
                    {
                        P1 = new Vector3(P1[2], P1[0], P1[1]);
                        P2 = new Vector3(P2[2], P2[0], P2[1]);
                    }
                    else if (Axe == 1)
                    {
                        P1 = new Vector3(P1[0], P1[2], P1[1]);
                        P2 = new Vector3(P2[0], P2[2], P2[1]);
                    }
                    Edge E = new Edge();
                    E.Start = P1;
                    E.End = P2;
                    A.Edges.Add(E);
                }
            }
        }
        #endregion

        #region "Move"
        /// <summary>
        /// Adds (x, y, z) to every triangle corner and every edge end. Normals are left as they
        /// are, since a shift does not change any facet's direction.
        /// </summary>
        internal static void Translate(ref Mesh A, float x, float y, float z)
        {
            foreach (Triangle T in A.Triangles)
            {
                T.Vertex0 = new Vector3(T.Vertex0[0] + x, T.Vertex0[1] + y, T.Vertex0[2] + z);
                T.Vertex1 = new Vector3(T.Vertex1[0] + x, T.Vertex1[1] + y, T.Vertex1[2] + z);
                T.Vertex2 = new Vector3(T.Vertex2[0] + x, T.Vertex2[1] + y, T.Vertex2[2] + z);
            }
            foreach (Edge E in A.Edges)
            {
                E.Start = new Vector3(E.Start[0] + x, E.Start[1] + y, E.Start[2] + z);
                E.End = new Vector3(E.End[0] + x, E.End[1] + y, E.End[2] + z);
            }
        }

        /// <summary>
        /// Angles are in degrees and are applied one axis at a time: X first, then Y, then Z.
        /// Rotations do not commute, so this order decides the result. Triangles and edges go
        /// through the same three passes, and normals are recomputed at the end.
        /// </summary>
        internal static void Rotate(ref Mesh A, float Ox, float Oy, float Oz)
        {
            // Converts to radians, so 90 becomes about 1.5708.
            Ox = (float)(Ox * Math.PI / 180);
            Oy = (float)(Oy * Math.PI / 180);
            Oz = (float)(Oz * Math.PI / 180);

            // Maps y to y*cos + z*sin and z to -y*sin + z*cos, leaving x. With Ox = 90, the point
            // (0,1,0) becomes (0,0,-1).
            foreach (Triangle T in A.Triangles)
            {
                T.Vertex0 = new Vector3(T.Vertex0[0], (float)(T.Vertex0[1] * Math.Cos(Ox) + T.Vertex0[2] * Math.Sin(Ox)), (float)((-T.Vertex0[1] * Math.Sin(Ox)) + T.Vertex0[2] * Math.Cos(Ox)));
                T.Vertex1 = new Vector3(T.Vertex1[0], (float)(T.Vertex1[1] * Math.Cos(Ox) + T.Vertex1[2] * Math.Sin(Ox)), (float)((-T.Vertex1[1] * Math.Sin(Ox)) + T.Vertex1[2] * Math.Cos(Ox)));
                T.Vertex2 = new Vector3(T.Vertex2[0], (float)(T.Vertex2[1] * Math.Cos(Ox) + T.Vertex2[2] * Math.Sin(Ox)), (float)((-T.Vertex2[1] * Math.Sin(Ox)) + T.Vertex2[2] * Math.Cos(Ox)));
            }
            // Maps x to x*cos + z*sin and z to -x*sin + z*cos, leaving y. With Oy = 90, the point
            // (1,0,0) becomes (0,0,-1).
            foreach (Triangle T in A.Triangles)
            {
                T.Vertex0 = new Vector3(T.Vertex0[0] * (float)Math.Cos(Oy) + T.Vertex0[2] * (float)Math.Sin(Oy), T.Vertex0[1], -T.Vertex0[0] * (float)Math.Sin(Oy) + T.Vertex0[2] * (float)Math.Cos(Oy));
                T.Vertex1 = new Vector3(T.Vertex1[0] * (float)Math.Cos(Oy) + T.Vertex1[2] * (float)Math.Sin(Oy), T.Vertex1[1], -T.Vertex1[0] * (float)Math.Sin(Oy) + T.Vertex1[2] * (float)Math.Cos(Oy));
                T.Vertex2 = new Vector3(T.Vertex2[0] * (float)Math.Cos(Oy) + T.Vertex2[2] * (float)Math.Sin(Oy), T.Vertex2[1], -T.Vertex2[0] * (float)Math.Sin(Oy) + T.Vertex2[2] * (float)Math.Cos(Oy));
            }
            // Maps x to x*cos + y*sin and y to -x*sin + y*cos, leaving z. With Oz = 90, the point
            // (1,0,0) becomes (0,-1,0).
            foreach (Triangle T in A.Triangles)
            {
                T.Vertex0 = new Vector3(T.Vertex0[0] * (float)Math.Cos(Oz) + T.Vertex0[1] * (float)Math.Sin(Oz), -T.Vertex0[0] * (float)Math.Sin(Oz) + T.Vertex0[1] * (float)Math.Cos(Oz), T.Vertex0[2]);
                T.Vertex1 = new Vector3(T.Vertex1[0] * (float)Math.Cos(Oz) + T.Vertex1[1] * (float)Math.Sin(Oz), -T.Vertex1[0] * (float)Math.Sin(Oz) + T.Vertex1[1] * (float)Math.Cos(Oz), T.Vertex1[2]);
                T.Vertex2 = new Vector3(T.Vertex2[0] * (float)Math.Cos(Oz) + T.Vertex2[1] * (float)Math.Sin(Oz), -T.Vertex2[0] * (float)Math.Sin(Oz) + T.Vertex2[1] * (float)Math.Cos(Oz), T.Vertex2[2]);
            }


            // The edges get the same X, Y, Z sequence with the same formulas, so they stay aligned
            // with the triangles.
            foreach (Edge E in A.Edges)
            {
                E.Start = new Vector3(E.Start[0], (float)(E.Start[1] * Math.Cos(Ox) + E.Start[2] * Math.Sin(Ox)), (float)((-E.Start[1] * Math.Sin(Ox)) + E.Start[2] * Math.Cos(Ox)));
                E.End = new Vector3(E.End[0], (float)(E.End[1] * Math.Cos(Ox) + E.End[2] * Math.Sin(Ox)), (float)((-E.End[1] * Math.Sin(Ox)) + E.End[2] * Math.Cos(Ox)));
            }
            foreach (Edge E in A.Edges)
            {
                E.Start = new Vector3(E.Start[0] * (float)Math.Cos(Oy) + E.Start[2] * (float)Math.Sin(Oy), E.Start[1], -E.Start[0] * (float)Math.Sin(Oy) + E.Start[2] * (float)Math.Cos(Oy));
                E.End = new Vector3(E.End[0] * (float)Math.Cos(Oy) + E.End[2] * (float)Math.Sin(Oy), E.End[1], -E.End[0] * (float)Math.Sin(Oy) + E.End[2] * (float)Math.Cos(Oy));
            }
            foreach (Edge E in A.Edges)
            {
                E.Start = new Vector3(E.Start[0] * (float)Math.Cos(Oz) + E.Start[1] * (float)Math.Sin(Oz), -E.Start[0] * (float)Math.Sin(Oz) + E.Start[1] * (float)Math.Cos(Oz), E.Start[2]);
                E.End = new Vector3(E.End[0] * (float)Math.Cos(Oz) + E.End[1] * (float)Math.Sin(Oz), -E.End[0] * (float)Math.Sin(Oz) + E.End[1] * (float)Math.Cos(Oz), E.End[2]);
            }


            // The passes above move only the vertices. Each normal is rebuilt here from the
            // rotated corners.
            foreach (Triangle T in A.Triangles)
            {
                T.ComputeNormal();
            }
        }

        /// <summary>
        /// Multiplies each coordinate of every corner and edge end by its own factor. For example,
        /// factors (2,1,1) turn (3,4,5) into (6,4,5). Normals and bounds are not touched.
        /// </summary>
        internal static void Scale(ref Mesh A, float x, float y, float z)
        {
            foreach (Triangle T in A.Triangles)
            {
                T.Vertex0 = new Vector3(T.Vertex0[0] * x, T.Vertex0[1] * y, T.Vertex0[2] * z);
                T.Vertex1 = new Vector3(T.Vertex1[0] * x, T.Vertex1[1] * y, T.Vertex1[2] * z);
                T.Vertex2 = new Vector3(T.Vertex2[0] * x, T.Vertex2[1] * y, T.Vertex2[2] * z);
            }
            foreach (Edge E in A.Edges)
            {
                E.Start = new Vector3(E.Start[0] * x, E.Start[1] * y, E.Start[2] * z);
                E.End = new Vector3(E.End[0] * x, E.End[1] * y, E.End[2] * z);
            }
        }
        #endregion

        #region "Mirror X, Y, Z"
        /// <summary>
        /// Exchanges the X and Z coordinates of every corner, every normal and every edge end,
        /// leaving Y.
        /// </summary>
        internal static void SwapXAndZ(ref Mesh A)
        {
            foreach (Triangle T in A.Triangles)
            {
                // The copy holds the values from before the swap. Every new vector is built from
                // it, while T is overwritten.
                Triangle T2 = T.Copy();
                T.Vertex0 = new Vector3(T2.Vertex0[2], T2.Vertex0[1], T2.Vertex0[0]);
                T.Vertex1 = new Vector3(T2.Vertex1[2], T2.Vertex1[1], T2.Vertex1[0]);
                T.Vertex2 = new Vector3(T2.Vertex2[2], T2.Vertex2[1], T2.Vertex2[0]);
                T.Normal = new Vector3(T2.Normal[2], T2.Normal[1], T2.Normal[0]);
            }
            foreach (Edge E in A.Edges)
            {
                Edge E2 = E.Copy();
                E.Start = new Vector3(E2.Start[2], E2.Start[1], E2.Start[0]);
                E.End = new Vector3(E2.End[2], E2.End[1], E2.End[0]);
            }
        }
        /// <summary>
        /// Exchanges Y and Z on corners, normals and edge ends in the same way, leaving X.
        /// </summary>
        internal static void SwapYAndZ(ref Mesh A)
        {
            foreach (Triangle T in A.Triangles)
            {
                Triangle T2 = T.Copy();
                T.Vertex0 = new Vector3(T2.Vertex0[0], T2.Vertex0[2], T2.Vertex0[1]);
                T.Vertex1 = new Vector3(T2.Vertex1[0], T2.Vertex1[2], T2.Vertex1[1]);
                T.Vertex2 = new Vector3(T2.Vertex2[0], T2.Vertex2[2], T2.Vertex2[1]);
                T.Normal = new Vector3(T2.Normal[0], T2.Normal[2], T2.Normal[1]);
            }
            foreach (Edge E in A.Edges)
            {
                Edge E2 = E.Copy();
                E.Start = new Vector3(E2.Start[0], E2.Start[2], E2.Start[1]);
                E.End = new Vector3(E2.End[0], E2.End[2], E2.End[1]);
            }
        }
        /// <summary>
        /// Negates Z on corners, normals and edge ends. For example, (1,2,3) becomes (1,2,-3).
        /// </summary>
        internal static void MirrorZ(ref Mesh A)
        {
            foreach (Triangle T in A.Triangles)
            {
                Triangle T2 = T.Copy();
                T.Vertex0 = new Vector3(T2.Vertex0[0], T2.Vertex0[1], -T2.Vertex0[2]);
                T.Vertex1 = new Vector3(T2.Vertex1[0], T2.Vertex1[1], -T2.Vertex1[2]);
                T.Vertex2 = new Vector3(T2.Vertex2[0], T2.Vertex2[1], -T2.Vertex2[2]);
                T.Normal = new Vector3(T2.Normal[0], T2.Normal[1], -T2.Normal[2]);
            }
            foreach (Edge E in A.Edges)
            {
                Edge E2 = E.Copy();
                E.Start = new Vector3(E2.Start[0], E2.Start[1], -E2.Start[2]);
                E.End = new Vector3(E2.End[0], E2.End[1], -E2.End[2]);
            }
        }
        /// <summary>
        /// Negates Y on corners, normals and edge ends, in the same way as MirrorZ.
        /// </summary>
        internal static void MirrorY(ref Mesh A)
        {
            foreach (Triangle T in A.Triangles)
            {
                Triangle T2 = T.Copy();
                T.Vertex0 = new Vector3(T2.Vertex0[0], -T2.Vertex0[1], T2.Vertex0[2]);
                T.Vertex1 = new Vector3(T2.Vertex1[0], -T2.Vertex1[1], T2.Vertex1[2]);
                T.Vertex2 = new Vector3(T2.Vertex2[0], -T2.Vertex2[1], T2.Vertex2[2]);
                T.Normal = new Vector3(T2.Normal[0], -T2.Normal[1], T2.Normal[2]);
            }
            foreach (Edge E in A.Edges)
            {
                Edge E2 = E.Copy();
                E.Start = new Vector3(E2.Start[0], -E2.Start[1], E2.Start[2]);
                E.End = new Vector3(E2.End[0], -E2.End[1], E2.End[2]);
            }
        }
        /// <summary>
        /// Negates X on corners, normals and edge ends, in the same way as MirrorZ.
        /// </summary>
        internal static void MirrorX(ref Mesh A)
        {
            foreach (Triangle T in A.Triangles)
            {
                Triangle T2 = T.Copy();
                T.Vertex0 = new Vector3(-T2.Vertex0[0], T2.Vertex0[1], T2.Vertex0[2]);
                T.Vertex1 = new Vector3(-T2.Vertex1[0], T2.Vertex1[1], T2.Vertex1[2]);
                T.Vertex2 = new Vector3(-T2.Vertex2[0], T2.Vertex2[1], T2.Vertex2[2]);
                T.Normal = new Vector3(-T2.Normal[0], T2.Normal[1], T2.Normal[2]);
            }
            foreach (Edge E in A.Edges)
            {
                Edge E2 = E.Copy();
                E.Start = new Vector3(-E2.Start[0], E2.Start[1], E2.Start[2]);
                E.End = new Vector3(-E2.End[0], E2.End[1], E2.End[2]);
            }
        }
        #endregion

        #region "Mins et Maxs"
        /// <summary>
        /// These six extent functions scan only triangle corners, never edges. An empty mesh
        /// returns 0 rather than an infinity.
        /// </summary>
        internal static float MinX(Mesh A)
        {
            float Mi = 0;
            // Seeding from a real vertex keeps the initial 0 out of the result. Without it, a mesh
            // lying wholly at x >= 2 would report MinX 0.
            if (A.Triangles.Any()) Mi = A.Triangles.First().Vertex0[0];
            foreach (Triangle T in A.Triangles)
            {
                Mi = Math.Min(Mi, T.Vertex0[0]);
                Mi = Math.Min(Mi, T.Vertex1[0]);
                Mi = Math.Min(Mi, T.Vertex2[0]);
            }
            return Mi;
        }

        internal static float MaxX(Mesh A)
        {
            float Ma = 0;
            if (A.Triangles.Any()) Ma = A.Triangles.First().Vertex0[0];
            foreach (Triangle T in A.Triangles)
            {
                Ma = Math.Max(Ma, T.Vertex0[0]);
                Ma = Math.Max(Ma, T.Vertex1[0]);
                Ma = Math.Max(Ma, T.Vertex2[0]);
            }
            return Ma;
        }

        internal static float MinY(Mesh A)
        {
            float Mi = 0;
            if (A.Triangles.Any()) Mi = A.Triangles.First().Vertex0[1];
            foreach (Triangle T in A.Triangles)
            {
                Mi = Math.Min(Mi, T.Vertex0[1]);
                Mi = Math.Min(Mi, T.Vertex1[1]);
                Mi = Math.Min(Mi, T.Vertex2[1]);
            }
            return Mi;
        }

        internal static float MaxY(Mesh A)
        {
            float Ma = 0;
            if (A.Triangles.Any()) Ma = A.Triangles.First().Vertex0[1];
            foreach (Triangle T in A.Triangles)
            {
                Ma = Math.Max(Ma, T.Vertex0[1]);
                Ma = Math.Max(Ma, T.Vertex1[1]);
                Ma = Math.Max(Ma, T.Vertex2[1]);
            }
            return Ma;
        }

        internal static float MinZ(Mesh A)
        {
            float Mi = 0;
            if (A.Triangles.Any()) Mi = A.Triangles.First().Vertex0[2];
            foreach (Triangle T in A.Triangles)
            {
                Mi = Math.Min(Mi, T.Vertex0[2]);
                Mi = Math.Min(Mi, T.Vertex1[2]);
                Mi = Math.Min(Mi, T.Vertex2[2]);
            }
            return Mi;
        }

        internal static float MaxZ(Mesh A)
        {
            float Ma = 0;
            if (A.Triangles.Any()) Ma = A.Triangles.First().Vertex0[2];
            foreach (Triangle T in A.Triangles)
            {
                Ma = Math.Max(Ma, T.Vertex0[2]);
                Ma = Math.Max(Ma, T.Vertex1[2]);
                Ma = Math.Max(Ma, T.Vertex2[2]);
            }
            return Ma;
        }
        #endregion

        #region "LoadMesh"
        /// <summary>
        /// Fills a new Mesh from the first source that yields triangles: a binary STL file on disk,
        /// then an embedded resource if FileName matches one of the StlLiterals names, then a text
        /// STL read from FileName. Edges are then built, and the placement p is applied. Any
        /// exception, such as a missing file or a malformed line, is caught at the end and returns
        /// an empty Mesh instead.
        /// </summary>
        internal static Mesh LoadMesh(string FileName, ncPartPos p)
        {
            try
            {
                Mesh A = new Mesh();
                int fc = 0;
                // If the file is absent, this branch is skipped, and the resource lookup and the
                // text reader decide the outcome.
                if (System.IO.File.Exists(FileName))
                {
                    string fileAsString = System.IO.File.ReadAllText(FileName);
                    // A control character other than CR, LF or tab marks the file as binary. A text
                    // STL holds only printable characters, tabs and line breaks.
                    if ((from x in fileAsString where (char.IsControl(x) && x != '\r' && x != '\n' && x != '\t') select x).Any())
                    {
                        // Reopens the file as bytes. Binary STL has an 80-byte header, a triangle
                        // count, then 50-byte records: 12 floats (normal and three corners) and a
                        // 2-byte attribute.
                        using (BinaryReader reader = new BinaryReader(System.IO.File.OpenRead(FileName), Encoding.ASCII))
                        {
                            // The header content is skipped unread.
                            reader.ReadBytes(80);
                            int iNumTri = reader.ReadInt32();
                            // Records are read until the stream ends, not up to the stored count.
                            // A truncated last record throws inside the try, and since the stream
                            // is then at its end, the loop exits.
                            while (reader.BaseStream.Position < reader.BaseStream.Length)
                            {
                                try
                                {
                                    Triangle TN = new Triangle();
                                    TN.Normal = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                                    TN.Vertex0 = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                                    TN.Vertex1 = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                                    TN.Vertex2 = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                                    // Replaces the stored normal with one computed from the
                                    // corners.
                                    TN.ComputeNormal();
                                    BitArray attribute = new BitArray(BitConverter.GetBytes(reader.ReadUInt16()));
                                    A.Triangles.Add(TN);
                                }
                                catch { }
                            }
                        }
                    }
                }

                // Every case below shares one block, so any of the listed names loads the same
                // way. Triangles read here are added to any already read from disk.
                switch (FileName)
                {
                    case var @case when @case == StlLiterals.A() || @case == StlLiterals.a():
                    case var case1 when case1 == StlLiterals.B() || case1 == StlLiterals.b():
                    case var case2 when case2 == StlLiterals.C() || case2 == StlLiterals.c():
                    case var case3 when case3 == StlLiterals.D() || case3 == StlLiterals.d():
                    case var case4 when case4 == StlLiterals.E() || case4 == StlLiterals.e():
                    case var case5 when case5 == StlLiterals.F() || case5 == StlLiterals.f():
                    case var case6 when case6 == StlLiterals.G() || case6 == StlLiterals.g():
                    case var case7 when case7 == StlLiterals.H() || case7 == StlLiterals.h():
                    case var case8 when case8 == StlLiterals.I() || case8 == StlLiterals.i():
                        {
                            // The resource name is this prefix followed by FileName.
                            string prefixe = "RallanexAddon.Resources.";
                            using (Stream ress = Assembly.GetExecutingAssembly().GetManifestResourceStream(prefixe + FileName))
                            {
                                // GetManifestResourceStream returns null when there is no resource
                                // of that name, and then nothing is read.
                                if (ress is object)
                                {
                                    using (var reader = new BinaryReader(ress))
                                    {
                                        // The resource is read with the same binary layout and the
                                        // same record loop as the file on disk.
                                        reader.ReadBytes(80);
                                        int iNumTri = reader.ReadInt32();
                                        while (reader.BaseStream.Position < reader.BaseStream.Length)
                                        {
                                            try
                                            {
                                                Triangle T = new Triangle();
                                                T.Normal = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                                                T.Vertex0 = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                                                T.Vertex1 = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                                                T.Vertex2 = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                                                T.ComputeNormal();
                                                BitArray attribute = new BitArray(BitConverter.GetBytes(reader.ReadUInt16()));
                                                A.Triangles.Add(T);
                                            }
                                            catch { }
                                        }
                                    }
                                }
                            }

                            break;
                        }
                }

                // Reached when neither binary path produced a triangle. The file is then read line
                // by line as text STL.
                if (!A.Triangles.Any())
                {
                    using var fl = new System.IO.StreamReader(FileName);
                    Triangle T = new Triangle();
                    while (!(fl.Peek() < 0))
                    {
                        // Splitting on spaces and tabs with empty entries removed lets indentation
                        // and repeated spaces vary. Blank lines give zero tokens and are skipped.
                        string[] line = fl.ReadLine().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (line.Length == 0)
                            continue;
                        // A "facet normal nx ny nz" line starts a new triangle and resets the
                        // corner counter. The numbers are parsed with the invariant culture, so
                        // "1.5" reads the same under any locale.
                        if (line[0] ==  "facet" &&  line[1] == "normal")
                        {
                            T = new Triangle();
                            T.Normal[0] = float.Parse(line[2], System.Globalization.CultureInfo.InvariantCulture);
                            T.Normal[1] = float.Parse(line[3], System.Globalization.CultureInfo.InvariantCulture);
                            T.Normal[2] = float.Parse(line[4], System.Globalization.CultureInfo.InvariantCulture);
                            fc = 0;
                        }
                        // The first three "vertex x y z" lines after a facet line fill Vertex0,
                        // Vertex1 and Vertex2 in turn. Other keywords, such as outer loop and
                        // endfacet, are ignored.
                        if (line[0] == "vertex")
                        {
                            if (fc == 0)
                            {
                                T.Vertex0[0] = float.Parse(line[1], System.Globalization.CultureInfo.InvariantCulture);
                                T.Vertex0[1] = float.Parse(line[2], System.Globalization.CultureInfo.InvariantCulture);
                                T.Vertex0[2] = float.Parse(line[3], System.Globalization.CultureInfo.InvariantCulture);
                                fc += 1;
                            }
                            else if (fc == 1)
                            {
                                T.Vertex1[0] = float.Parse(line[1], System.Globalization.CultureInfo.InvariantCulture);
                                T.Vertex1[1] = float.Parse(line[2], System.Globalization.CultureInfo.InvariantCulture);
                                T.Vertex1[2] = float.Parse(line[3], System.Globalization.CultureInfo.InvariantCulture);
                                fc += 1;
                            }
                            else if (fc == 2)
                            {
                                T.Vertex2[0] = float.Parse(line[1], System.Globalization.CultureInfo.InvariantCulture);
                                T.Vertex2[1] = float.Parse(line[2], System.Globalization.CultureInfo.InvariantCulture);
                                T.Vertex2[2] = float.Parse(line[3], System.Globalization.CultureInfo.InvariantCulture);
                                fc += 1;
                                // The parsed normal is replaced by the computed one. The triangle
                                // is then added, and the counter resets to 0.
                                T.ComputeNormal();
                                A.Triangles.Add(T);
                                fc = 0;
                            }
                        }
                    }
                }
           
                // Feature edges are built only for meshes under 100000 triangles.
                if (A.Triangles.Count() < 100000)
                    A.ComputeEdges(0.8f);

                // Scaling is skipped only when every factor is about 1.
                if (Math.Abs(p.Scale.X - 1) + Math.Abs(p.Scale.Y - 1) + Math.Abs(p.Scale.Z - 1) > 0.0001)
                {
                    // Runs first, so the rotation and centering that follow work on the scaled
                    // geometry.
                    Scale(ref A, (float)p.Scale.X, (float)p.Scale.Y, (float)p.Scale.Z);
                }
                // Skipped when the three angles sum in absolute value to at most 0.0001.
                if (Math.Abs(p.Rotation.X) + Math.Abs(p.Rotation.Y) + Math.Abs(p.Rotation.Z) > 0.0001)
                {
                    Rotate(ref A, (float)p.Rotation.X, (float)p.Rotation.Y, (float)p.Rotation.Z);
                }
                // Equals "any axis has a centering type other than None". The extents are taken
                // after scaling and rotation, so centering uses the final shape.
                if (! (p.CenteringTypeX == ncPartPos.CenteringType.None && p.CenteringTypeY == ncPartPos.CenteringType.None) || p.CenteringTypeZ != ncPartPos.CenteringType.None)
                {
                    float xc = 0;
                    float yc = 0;
                    float zc = 0;
                    // Min moves the lowest X to 0, Max moves the highest to 0, and Center moves
                    // the midpoint to 0. With MinX 2 and MaxX 10, xc is -2, -10 or -6
                    // respectively. None leaves 0.
                    if (p.CenteringTypeX == ncPartPos.CenteringType.Min)
                    {
                        xc = -MinX(A);
                    }
                    else if (p.CenteringTypeX == ncPartPos.CenteringType.Max)
                    {
                        xc = -MaxX(A);
                    }
                    else if (p.CenteringTypeX == ncPartPos.CenteringType.Center)
                    {
                        xc = -(MinX(A) + MaxX(A))/2;
                    }
                    if (p.CenteringTypeY == ncPartPos.CenteringType.Min)
                    {
                        yc = -MinY(A);
                    }
                    else if (p.CenteringTypeY == ncPartPos.CenteringType.Max)
                    {
                        yc = -MaxY(A);
                    }
                    else if (p.CenteringTypeY == ncPartPos.CenteringType.Center)
                    {
                        yc = -(MinY(A)+ MaxY(A)) / 2;
                    }
                    if (p.CenteringTypeZ == ncPartPos.CenteringType.Min)
                    {
                        zc = -MinZ(A);
                    }
                    else if (p.CenteringTypeZ == ncPartPos.CenteringType.Max)
                    {
                        zc = -MaxZ(A);
                    }
                    else if (p.CenteringTypeZ == ncPartPos.CenteringType.Center)
                    {
                        zc = -(MinZ(A) + MaxZ(A)) / 2;
                    }
                    // A single shift applies all three offsets. An axis set to None contributes 0.
                    Translate(ref A, xc, yc, zc);
                }
                // The explicit translation comes last, so it is added on top of the centered
                // position. Its threshold is 1e-6, not the 1e-4 used for scale and rotation.
                if (Math.Abs(p.Translation.X) + Math.Abs(p.Translation.Y) + Math.Abs(p.Translation.Z) > 0.000001)
                {
                    Translate(ref A, (float)p.Translation.X, (float)p.Translation.Y, (float)p.Translation.Z);
                }

                return A;
            }
            catch
            {
                // Every failure inside the try, including a missing file, a bad number or too few
                // tokens on a line, ends here with an empty mesh rather than an exception.
                return new Mesh();
            }

        }   // LoadMesh
        #endregion


        #region "CalcArcInterpolation"
        /// <summary>
        /// Calcul d'une interpolation linaire de l'arc de cercle défini par son centre, son début et sa fin
        /// </summary>
        /// <param name="Centre">Le centre du cercle</param>
        /// <param name="DebutArc">Le dbut de l'arc</param>
        /// <param name="FinArc">La fin de l'arc</param>
        /// <param name="ACH">Arc dans le sens antihoraire</param>
        /// <param name="CircRes">Rsolution</param>
        /// <returns>Un tableau de points dans le plan XY</returns>
        private static float[,] CalcArcInterpolation(Vector3 Centre, Vector3 DebutArc, Vector3 FinArc, bool ACH, float CircRes)
        {
            // The radius comes from the start point alone. FinArc supplies only an end angle, so
            // the last sample lies at radius R in that direction even if FinArc is off the circle.
            Vector3 LRayon = new Vector3(DebutArc[0], DebutArc[1], 0) - new Vector3(Centre[0], Centre[1], 0);
            float R = LRayon.Length;
            // Both angles are measured about the centre with Atan2, which gives values in [-PI,
            // PI] before the direction handling below.
            float A = (float)Math.Atan2(DebutArc[1] - Centre[1], DebutArc[0] - Centre[0]);
            float Af = (float)Math.Atan2(FinArc[1] - Centre[1], FinArc[0] - Centre[0]);
            // Counter-clockwise arcs have both angles mapped into (-2PI, 0]. Clockwise arcs have
            // them mapped into [0, 2PI). The end angle is then moved by a turn where needed, so
            // that it lies ahead of the start in the arc's direction.
            if (ACH == true)
            {
                if (A > 0)
                    A -= (float)(2 * Math.PI);
                if (Af > 0)
                    Af -= (float)(2 * Math.PI);
                if (Af < A)
                    Af += (float)(2 * Math.PI);
            }
            else
            {
                if (A < 0)
                    A += (float)(2 * Math.PI);
                if (Af < 0)
                    Af += (float)(2 * Math.PI);
                if (Af > A)
                    Af -= (float)(2 * Math.PI);
            }
            // Equal start and end angles are read as a full circle. The start is moved by 2*PI so
            // that the sweep below covers one turn instead of zero.
            if (A == Af)
                A = (float)(A + 2 * Math.PI);
            // Number of segments, each at most CircRes radians. For example, a counter-clockwise
            // arc from angle PI/2 to 0 becomes A = -4.712, Af = 0. With CircRes 0.1, N =
            // ceil(47.12) = 48, so 49 rows.
            int N = (int)(Math.Ceiling(Math.Abs((Af - A) / CircRes)));
            // N + 1 rows so that both ends are included. Columns hold x, y and a 0 for z.
            float[,] LA = new float[N + 1, 3];
            LA[0, 0] = (float)(R * Math.Cos(A) + Centre[0]);
            LA[0, 1] = (float)(R * Math.Sin(A) + Centre[1]);
            LA[0, 2] = 0;
            // The samples are spaced evenly in angle. Row N lands exactly on angle Af, and row 0
            // repeats the start written above.
            for (int i = 1, loopTo = N; i <= loopTo; i++)
            {
                LA[i, 0] = (float)(R * Math.Cos(A + i * (Af - A) / N) + Centre[0]);
                LA[i, 1] = (float)(R * Math.Sin(A + i * (Af - A) / N) + Centre[1]);
                LA[i, 2] = 0;
            }
            return LA;
        }   // CalcArcInterpolation
        #endregion

    } // Class MeshTools
} // Namespace
