/*
 * Converts BeldeNia machining data (meshes, parts, stock, tools and toolpath moves) into flat
 * vertex, normal and index lists built on OpenTK vectors and matrices. Most inputs pass through a
 * MeshTools mesh first and are then flattened into a SceneObject's face and edge lists, whose
 * hand-kept counts are what the index and bounds methods read. Toolpath runs become ToolpathLine
 * polylines, with a CutSweep ribbon added when cut depths and kinematics are present. Callers pass
 * a view matrix and the viewport size to SetMatrix and UpdateScale, which some types use to pin
 * themselves to a viewport spot or to rescale through Transform, and AxisGlyph needs SetMatrix
 * before UpdateScale. BuildToolMeshes assembles the bodies of one tool.
 */
using System;
using System.Collections.Generic;
using BeldeNia;
using OpenTK;
using System.Drawing;
using System.Linq;
namespace MeshGeneration{
	/// <summary>
	/// Groups the scene object types and the tool mesh builder; the outer class has no fields of
	/// its own, only nested types and one static method.
	/// </summary>
	internal class ToolpathScene
	{
		/// <summary>
		/// Base for anything drawn from a face list and an edge list. Faces are triangles: each run
		/// of three FaceIndices picks vertices in FaceVertices, with FaceNormals holding one entry
		/// per vertex. Edges are line segments: each pair of EdgeIndices picks two EdgeVertices.
		/// The bounds methods apply Transform to points, SetMatrix and GetMatrix store and read
		/// Matrix, and subclasses reshape both through their SetMatrix and UpdateScale overrides.
		/// </summary>
		internal abstract class SceneObject
		{
			/// <summary>
			/// Members take the numbers 0 to 3 in declaration order. In this file only Filled
			/// changes behaviour: in MeshObject's part constructor it makes the edge colour equal
			/// the fill colour.
			/// </summary>
			internal enum RenderStyle
			{
				Default,
				Outline,
				Filled,
				Transparent
			}
			/// <summary>
			/// Starts false. BuildToolMeshes sets it true on every ToolBody it returns, while the
			/// other constructors here leave it false.
			/// </summary>
			internal bool IsVisible = false;
			internal ToolpathScene.SceneObject.RenderStyle Style = ToolpathScene.SceneObject.RenderStyle.Default;
			/// <summary>
			/// Counts are kept by hand next to their lists. GetFaceIndices, GetEdgeIndices and both
			/// bounds methods read only the first FaceIndexCount or EdgeIndexCount entries, so any
			/// code that appends to a list must raise the matching count by the same amount. A
			/// count larger than its list makes those methods throw when they index past the end.
			/// </summary>
			internal int FaceIndexCount = 0;
			internal int FaceVertexCount = 0;
			internal int EdgeIndexCount = 0;
			internal int EdgeVertexCount = 0;
			internal int Revision = 0;
			internal int Version = 0;
			/// <summary>
			/// Colours are RGB components in 0 to 1. Constructors divide System.Drawing byte
			/// channels by 255, so a channel of 255 becomes 1 and 51 becomes 0.2.
			/// </summary>
			internal OpenTK.Vector3 FillColor;
			internal OpenTK.Vector3 EdgeColor;
			internal List<int> FaceIndices = new List<int>();
			internal List<Vector3> FaceVertices = new List<Vector3>();
			/// <summary>
			/// Holds each triangle's normal three times, once per corner, so in every builder here
			/// index i in FaceNormals belongs to vertex i in FaceVertices.
			/// </summary>
			internal List<Vector3> FaceNormals = new List<Vector3>();
			/// <summary>
			/// Transform is the matrix the bounds methods apply to points. Transform and Matrix are
			/// fields, so subclass writes such as Transform[3, 3] = ... change the stored struct in
			/// place. If they became properties those indexer writes would stop compiling, because
			/// Matrix4 is a value type.
			/// </summary>
			internal OpenTK.Matrix4 Transform = OpenTK.Matrix4.Identity;
			internal OpenTK.Matrix4 Matrix = OpenTK.Matrix4.Identity;
			internal List<int> EdgeIndices = new List<int>();
			internal List<OpenTK.Vector3> EdgeVertices = new List<OpenTK.Vector3>();
			/// <summary>
			/// Returns the smallest X, Y and Z over every indexed face and edge point after
			/// transforming it by Transform as a row vector with W set to 1; the resulting W is not
			/// divided out. Points reached through several indices are simply visited again. With
			/// both flags off, or with no indices, every axis stays at float.MaxValue, so callers
			/// must treat that value as empty. Example: face point (1, 2, 3) under a Transform
			/// whose translation row is (10, 0, 0) gives (11, 2, 3).
			/// </summary>
			internal OpenTK.Vector3 ComputeMinBounds(bool includeFaces = true, bool includeEdges = true)
			{
				OpenTK.Vector3 result = new OpenTK.Vector3(float.MaxValue);
				if (includeFaces)
				{
					// Takes snapshots of the vertex list and of the indices from GetFaceIndices
					// with offset 0, so the indices address FaceVertices directly.
					OpenTK.Vector3[] vertices = this.FaceVertices.ToArray<OpenTK.Vector3>();
					int[] indices = this.GetFaceIndices(0).ToArray<int>();
					for (int i = 0; i < this.FaceIndexCount; i++)
					{
						OpenTK.Vector4 point =  OpenTK.Vector4.Transform(new OpenTK.Vector4(vertices[indices[i]], 1f), this.Transform);
						result.X = Math.Min(point.X, result.X);
						result.Y = Math.Min(point.Y, result.Y);
						result.Z = Math.Min(point.Z, result.Z);
					}
				}
				if (includeEdges)
				{
					OpenTK.Vector3[] edgeVertices = this.EdgeVertices.ToArray<OpenTK.Vector3>();
					int[] edgeIndices = this.GetEdgeIndices(0).ToArray<int>();
					for (int i = 0; i < this.EdgeIndexCount; i++)
					{
						OpenTK.Vector4 point =  OpenTK.Vector4.Transform(new OpenTK.Vector4(edgeVertices[edgeIndices[i]], 1f), this.Transform);
						result.X = Math.Min(point.X, result.X);
						result.Y = Math.Min(point.Y, result.Y);
						result.Z = Math.Min(point.Z, result.Z);
					}
				}
				return result;
			}
			/// <summary>
			/// Mirror of ComputeMinBounds that takes maxima. An empty selection returns
			/// float.MinValue, the most negative finite float, in every axis. Calling both methods
			/// with the same flags gives the corners of an axis-aligned box around the transformed
			/// geometry.
			/// </summary>
			internal OpenTK.Vector3 ComputeMaxBounds(bool includeFaces = true, bool includeEdges = true)
			{
				OpenTK.Vector3 result = new OpenTK.Vector3(float.MinValue);
				if (includeFaces)
				{
					OpenTK.Vector3[] vertices = this.FaceVertices.ToArray<OpenTK.Vector3>();
					int[] indices = this.GetFaceIndices(0).ToArray<int>();
					for (int i = 0; i < this.FaceIndexCount; i++)
					{
						OpenTK.Vector4 point =  OpenTK.Vector4.Transform(new OpenTK.Vector4(vertices[indices[i]], 1f), this.Transform);
						result.X = Math.Max(point.X, result.X);
						result.Y = Math.Max(point.Y, result.Y);
						result.Z = Math.Max(point.Z, result.Z);
					}
				}
				if (includeEdges)
				{
					OpenTK.Vector3[] edgeVertices = this.EdgeVertices.ToArray<OpenTK.Vector3>();
					int[] edgeIndices = this.GetEdgeIndices(0).ToArray<int>();
					for (int i = 0; i < this.EdgeIndexCount; i++)
					{
						OpenTK.Vector4 point =  OpenTK.Vector4.Transform(new OpenTK.Vector4(edgeVertices[edgeIndices[i]], 1f), this.Transform);
						result.X = Math.Max(point.X, result.X);
						result.Y = Math.Max(point.Y, result.Y);
						result.Z = Math.Max(point.Z, result.Z);
					}
				}
				return result;
			}
			/// <summary>
			/// Returns a new array holding the first FaceIndexCount face indices, each shifted by
			/// offset, so the indices still point at the right vertices if this object's vertices
			/// are stored after offset others. Example: indices [0, 1, 2] with offset 30 become
			/// [30, 31, 32]. A count below 1 yields an empty array rather than null, so results can
			/// be concatenated without checks.
			/// </summary>
			internal int[] GetFaceIndices(int offset = 0)
			{
				int[] result;
				if (this.FaceIndexCount < 1)
				{
					result = new int[0];
				}
				else
				{
					int[] indices = new int[this.FaceIndexCount];
					for (int i = 0; i < this.FaceIndexCount; i++)
					{
						indices[i] = this.FaceIndices[i] + offset;
					}
					result = indices;
				}
				return result;
			}
			/// <summary>
			/// Same copy and shift as GetFaceIndices, over EdgeIndices and EdgeIndexCount.
			/// StockObject and AxisGlyph write their edge indices out of sequence, and the copy
			/// keeps that pairing as written.
			/// </summary>
			internal int[] GetEdgeIndices(int offset = 0)
			{
				int[] result;
				if (this.EdgeIndexCount < 1)
				{
					result = new int[0];
				}
				else
				{
					int[] indices = new int[this.EdgeIndexCount];
					for (int i = 0; i < this.EdgeIndexCount; i++)
					{
						indices[i] = this.EdgeIndices[i] + offset;
					}
					result = indices;
				}
				return result;
			}
			/// <summary>
			/// Returns Transform * matrix; with OpenTK's row vectors this applies Transform first
			/// and then matrix. CutterShape and AxisGlyph override it to return Transform alone and
			/// ignore the argument.
			/// </summary>
			internal virtual OpenTK.Matrix4 TransformBy(OpenTK.Matrix4 matrix)
			{
				return this.Transform * matrix;
			}
			/// <summary>
			/// Returns the Matrix field, which SetMatrix and the UpdateScale overrides write.
			/// </summary>
			internal virtual OpenTK.Matrix4 GetMatrix()
			{
				return this.Matrix;
			}
			/// <summary>
			/// Returns the argument untouched; no type in this file overrides it.
			/// </summary>
			internal virtual OpenTK.Matrix4 Prepend(OpenTK.Matrix4 matrix)
			{
				return matrix;
			}
			/// <summary>
			/// Stores the matrix and ignores scale, width and height. CutterShape and AxisGlyph
			/// replace this with their own use of the viewport values.
			/// </summary>
			internal virtual void SetMatrix(OpenTK.Matrix4 matrix, float scale = 0f, float width = 0f, float height = 0f)
			{
				this.Matrix = matrix;
			}
			/// <summary>
			/// Does nothing here. ToolBody, CutterShape and AxisGlyph override it, so it can be
			/// called on any scene object without checking its type.
			/// </summary>
			internal virtual void UpdateScale(OpenTK.Matrix4 matrix, float scale = 0f, float width = 0f, float height = 0f)
			{
			}
		}
		/// <summary>
		/// Scene object whose faces and edges come from a MeshTools mesh, either built from an
		/// ncMesh's triangles or loaded by key for a part. Both constructors flatten the mesh the
		/// same way: three unshared vertices per triangle, sequential indices, and edge end points
		/// stored in pairs.
		/// </summary>
		internal class MeshObject : ToolpathScene.SceneObject
		{
			/// <summary>
			/// Holds a fresh GUID string when built from an ncMesh, or the load key in the part
			/// constructor.
			/// </summary>
			internal string MeshKey;
			internal MeshObject(BeldeNia.ncMesh source)
			{
				this.MeshKey = System.Guid.NewGuid().ToString();
				this.Style = ToolpathScene.SceneObject.RenderStyle.Default;
				// Byte channels are scaled to 0 to 1, so colour (255, 128, 0) gives about (1,
				// 0.502, 0). The edge colour is left black, all zero.
				this.FillColor = new OpenTK.Vector3(source.Color.R / 255f, source.Color.G / 255f, source.Color.B / 255f);
				this.EdgeColor = default(OpenTK.Vector3);
				MeshTools.Mesh mesh = new MeshTools.Mesh();
				// Each source triangle's double coordinates are narrowed to float. Its bounds and
				// normal are computed before it joins the mesh, so the normals read in the
				// flattening loop are already set.
				foreach (ncTriangle sourceTriangle in source.Triangles)
				{
					MeshTools.Triangle triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3((float)sourceTriangle.V0.X, (float)sourceTriangle.V0.Y, (float)sourceTriangle.V0.Z);
					triangle.Vertex1 = new OpenTK.Vector3((float)sourceTriangle.V1.X, (float)sourceTriangle.V1.Y, (float)sourceTriangle.V1.Z);
					triangle.Vertex2 = new OpenTK.Vector3((float)sourceTriangle.V2.X, (float)sourceTriangle.V2.Y, (float)sourceTriangle.V2.Z);
					triangle.UpdateBounds();
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle);
				}
				// Edges are only derived when the source asks for them; otherwise the mesh has no
				// edges and EdgeIndexCount ends at 0. The 0.8 argument matches the one
				// BuildToolMeshes uses for loaded tool and holder meshes.
				if (source.ComputeEdges)
				{
					mesh.ComputeEdges(0.8f);
				}
				foreach (MeshTools.Triangle triangle in mesh.Triangles)
				{
					// The triangle's single normal is repeated three times so normals and vertices
					// stay index-aligned, which gives each face one flat normal.
					this.FaceNormals.AddRange(Enumerable.Repeat<OpenTK.Vector3>(new OpenTK.Vector3(triangle.Normal[0], triangle.Normal[1], triangle.Normal[2]), 3));
					this.FaceVertices.Add(new OpenTK.Vector3(triangle.Vertex0[0], triangle.Vertex0[1], triangle.Vertex0[2]));
					this.FaceVertices.Add(new OpenTK.Vector3(triangle.Vertex1[0], triangle.Vertex1[1], triangle.Vertex1[2]));
					this.FaceVertices.Add(new OpenTK.Vector3(triangle.Vertex2[0], triangle.Vertex2[1], triangle.Vertex2[2]));
					this.FaceVertexCount += 3;
				}
				// Vertices are never shared, so the index list is just 0, 1, 2 and so on up to
				// FaceVertexCount - 1; two triangles give indices 0 to 5.
				for (int i = 0; i < this.FaceVertexCount; i++)
				{
					this.FaceIndices.Add(i);
					this.FaceIndexCount++;
				}
				// Each edge adds its start and then its end, so edge k uses EdgeVertices 2k and 2k
				// + 1.
				foreach (MeshTools.Edge edge in mesh.Edges)
				{
					this.EdgeVertices.Add(new OpenTK.Vector3(edge.Start[0], edge.Start[1], edge.Start[2]));
					this.EdgeVertices.Add(new OpenTK.Vector3(edge.End[0], edge.End[1], edge.End[2]));
					this.EdgeVertexCount += 2;
				}
				// As with faces, edge indices run from 0 to EdgeVertexCount - 1, and consecutive
				// pairs form the segments.
				for (int i = 0; i < this.EdgeVertexCount; i++)
				{
					this.EdgeIndices.Add(i);
					this.EdgeIndexCount++;
				}
			}
			/// <summary>
			/// Loads the mesh from key at a copy of the part position, so the part's own position
			/// object is not passed on. The part's Style value is cast directly, so its numbering
			/// must match RenderStyle.
			/// </summary>
			internal MeshObject(string key, OpenTK.Vector3 color, BeldeNia.ncPart part)
			{
				this.MeshKey = key;
				this.Style = (ToolpathScene.SceneObject.RenderStyle)part.Style;
				MeshTools.Mesh mesh = MeshTools.LoadMesh(key, part.Position.Clone());
				this.FillColor = new OpenTK.Vector3(color.X, color.Y, color.Z);
				// Filled parts draw their edges in the fill colour; every other style gets black
				// edges.
				if (this.Style == ToolpathScene.SceneObject.RenderStyle.Filled)
				{
					this.EdgeColor = new OpenTK.Vector3(color.X, color.Y, color.Z);
				}
				else
				{
					this.EdgeColor = default(OpenTK.Vector3);
				}
				// From here the mesh is flattened exactly as in the ncMesh constructor. Edges are
				// taken as LoadMesh returns them, with no ComputeEdges call.
				foreach (MeshTools.Triangle triangle in mesh.Triangles)
				{
					this.FaceNormals.AddRange(Enumerable.Repeat<OpenTK.Vector3>(new OpenTK.Vector3(triangle.Normal[0], triangle.Normal[1], triangle.Normal[2]), 3));
					this.FaceVertices.Add(new OpenTK.Vector3(triangle.Vertex0[0], triangle.Vertex0[1], triangle.Vertex0[2]));
					this.FaceVertices.Add(new OpenTK.Vector3(triangle.Vertex1[0], triangle.Vertex1[1], triangle.Vertex1[2]));
					this.FaceVertices.Add(new OpenTK.Vector3(triangle.Vertex2[0], triangle.Vertex2[1], triangle.Vertex2[2]));
					this.FaceVertexCount += 3;
				}
				for (int i = 0; i < this.FaceVertexCount; i++)
				{
					this.FaceIndices.Add(i);
					this.FaceIndexCount++;
				}
				foreach (MeshTools.Edge edge in mesh.Edges)
				{
					this.EdgeVertices.Add(new OpenTK.Vector3(edge.Start[0], edge.Start[1], edge.Start[2]));
					this.EdgeVertices.Add(new OpenTK.Vector3(edge.End[0], edge.End[1], edge.End[2]));
					this.EdgeVertexCount += 2;
				}
				for (int i = 0; i < this.EdgeVertexCount; i++)
				{
					this.EdgeIndices.Add(i);
					this.EdgeIndexCount++;
				}
			}
		}
		/// <summary>
		/// One body of a tool assembly (cone, cutter, shaft or holder) as built by BuildToolMeshes.
		/// BuildCone marks the body as built, and only then does UpdateScale rewrite its Transform.
		/// </summary>
		internal class ToolBody : ToolpathScene.SceneObject
		{
			/// <summary>
			/// BuildToolMeshes copies the tool's Nb into every body it creates, so all bodies of
			/// one tool share this number.
			/// </summary>
			internal int ToolNumber;
			internal bool IsBuilt = false;
			/// <summary>
			/// UpdateScale scales this into the translation row of Transform. It starts at zero,
			/// and nothing in this file sets it.
			/// </summary>
			internal OpenTK.Vector3 TipOffset = default(OpenTK.Vector3);
			/// <summary>
			/// Builds a cone by revolving a three-point profile about axis index 2: from (0, 0) out
			/// to (size, 3 * size) and back in to (0, 3 * size) in profile coordinates. With size 1
			/// the point is at 0 and the wide end at 3. Only faces are produced, so the edge lists
			/// stay as they were.
			/// </summary>
			internal void BuildCone(float height = 1E+09f, float size = 1f)
			{
				// Setting IsBuilt turns on later UpdateScale calls for this body.
				this.IsBuilt = true;
				MeshTools.Mesh mesh = new MeshTools.Mesh();
				// The same step is passed as both angular arguments of RevolveProfileWithArcs.
				// BuildToolMeshes, StockObject and CutterShape use the same value, in some places
				// written with fewer digits.
				float step = 0.0981747732f;
				List<ncProfile> profile = new List<ncProfile>();
				{
					profile.Add(new ncProfile(BeldeNia.ncProfile.ProfileType.MoveTo, new ncCoord2d(0.0, 0.0), new ncCoord2d(0.0, 0.0)));
					profile.Add(new ncProfile(BeldeNia.ncProfile.ProfileType.LineTo, new ncCoord2d(size, (3f * size)), new ncCoord2d(0.0, 0.0)));
					profile.Add(new ncProfile(BeldeNia.ncProfile.ProfileType.LineTo, new ncCoord2d(0.0, (3f * size)), new ncCoord2d(0.0, 0.0)));
				}
				// Axis argument 2 picks the revolve axis; CutterShape's arrow passes its own axis
				// argument to this call instead.
				MeshTools.RevolveProfileWithArcs(profile, ref mesh, 2, step, step);
				foreach (MeshTools.Triangle triangle in mesh.Triangles)
				{
					this.FaceNormals.AddRange(Enumerable.Repeat<OpenTK.Vector3>(new OpenTK.Vector3(triangle.Normal[0], triangle.Normal[1], triangle.Normal[2]), 3));
					this.FaceVertices.Add(new OpenTK.Vector3(triangle.Vertex0[0], triangle.Vertex0[1], triangle.Vertex0[2]));
					this.FaceVertices.Add(new OpenTK.Vector3(triangle.Vertex1[0], triangle.Vertex1[1], triangle.Vertex1[2]));
					this.FaceVertices.Add(new OpenTK.Vector3(triangle.Vertex2[0], triangle.Vertex2[1], triangle.Vertex2[2]));
					this.FaceVertexCount += 3;
				}
				// The index loop starts at 0 and runs to the total FaceVertexCount, so it relies
				// on the face lists being empty before BuildCone.
				for (int i = 0; i < this.FaceVertexCount; i++)
				{
					this.FaceIndices.Add(i);
					this.FaceIndexCount++;
				}
			}
			/// <summary>
			/// Flattens a finished mesh into this body: faces as unshared vertex triples with
			/// repeated normals, edges as start and end pairs, both with sequential indices. Each
			/// index loop starts at 0 and runs to the total count, so this relies on the body's
			/// lists being empty; BuildToolMeshes calls it exactly once per new body.
			/// </summary>
			internal void AddMesh(MeshTools.Mesh mesh)
			{
				foreach (MeshTools.Triangle triangle in mesh.Triangles)
				{
					this.FaceNormals.AddRange(Enumerable.Repeat<OpenTK.Vector3>(new OpenTK.Vector3(triangle.Normal[0], triangle.Normal[1], triangle.Normal[2]), 3));
					this.FaceVertices.Add(new OpenTK.Vector3(triangle.Vertex0[0], triangle.Vertex0[1], triangle.Vertex0[2]));
					this.FaceVertices.Add(new OpenTK.Vector3(triangle.Vertex1[0], triangle.Vertex1[1], triangle.Vertex1[2]));
					this.FaceVertices.Add(new OpenTK.Vector3(triangle.Vertex2[0], triangle.Vertex2[1], triangle.Vertex2[2]));
					this.FaceVertexCount += 3;
				}
				for (int i = 0; i < this.FaceVertexCount; i++)
				{
					this.FaceIndices.Add(i);
					this.FaceIndexCount++;
				}
				foreach (MeshTools.Edge edge in mesh.Edges)
				{
					this.EdgeVertices.Add(new OpenTK.Vector3(edge.Start[0], edge.Start[1], edge.Start[2]));
					this.EdgeVertices.Add(new OpenTK.Vector3(edge.End[0], edge.End[1], edge.End[2]));
					this.EdgeVertexCount += 2;
				}
				for (int i = 0; i < this.EdgeVertexCount; i++)
				{
					this.EdgeIndices.Add(i);
					this.EdgeIndexCount++;
				}
			}
			/// <summary>
			/// Active only after BuildCone. Sets the W entry of Transform to 30 / scale and writes
			/// TipOffset times that value into the translation row. Example: scale 15 gives 2, so a
			/// TipOffset of (1, 0, 5) becomes translation (2, 0, 10). A scale of 0 gives positive
			/// infinity under float division rather than an exception. The matrix, width and height
			/// arguments are ignored.
			/// </summary>
			internal override void UpdateScale(OpenTK.Matrix4 matrix, float scale = 0f, float width = 0f, float height = 0f)
			{
				if (this.IsBuilt)
				{
					this.Transform[3, 3] = 30f / scale;
					this.Transform[3, 0] = this.TipOffset.X * this.Transform[3, 3];
					this.Transform[3, 1] = this.TipOffset.Y * this.Transform[3, 3];
					this.Transform[3, 2] = this.TipOffset.Z * this.Transform[3, 3];
				}
			}
		}
		/// <summary>
		/// Ribbon surface between a toolpath and the same points pushed along the tool direction by
		/// the cut depth. Vertices come in pairs, path point then offset point. Build fills
		/// vertices, normals and indices in one pass, and GetIndices copies the index list the same
		/// way the scene objects do.
		/// </summary>
		internal class CutSweep
		{
			/// <summary>
			/// Copies the first IndexCount indices with offset added; an empty sweep yields an
			/// empty array.
			/// </summary>
			internal int[] GetIndices(int offset = 0)
			{
				int[] result;
				if (this.IndexCount < 1)
				{
					result = new int[0];
				}
				else
				{
					int[] indices = new int[this.IndexCount];
					for (int i = 0; i < this.IndexCount; i++)
					{
						indices[i] = this.Indices[i] + offset;
					}
					result = indices;
				}
				return result;
			}
			/// <summary>
			/// Reads First and Last of moves, which throw on an empty list; ToolpathLine only calls
			/// Build when moves is non-empty. The depth starts at the first move's Dcut0 and ends
			/// at the last move's Dcut. With n moves Build stores 2n + 2 vertices, 2n + 2 normals
			/// and 6n indices.
			/// </summary>
			internal void Build(List<ncMove> moves, ncKin kinematics)
			{
				double dcut = moves.First<ncMove>().Dcut0;
				double dcut2 = moves.Last<ncMove>().Dcut;
				// Gets the tool direction at the first move's start point from the kinematics
				// object; its Z component is reused for both depth corrections below.
				double[] toolN = kinematics.GetToolN(moves.First<ncMove>().Mode, moves.First<ncMove>().P0, moves.First<ncMove>().A0, kinematics.Rot, kinematics.Ori);
				// Only negative depths are corrected. Example: depth -2 with a tool direction Z of
				// -1 becomes 2, and with Z of 0.5 it becomes -4. A Z of 0 gives an infinite depth.
				if (dcut2 < 0.0)
				{
					dcut2 /= toolN[2];
				}
				if (dcut < 0.0)
				{
					dcut /= toolN[2];
				}
				// The first pair anchors the start: the first move's start point, then that point
				// moved along the tool direction by the starting depth. The + 0.0 terms leave the
				// values unchanged.
				this.Vertices.Add(new OpenTK.Vector3((float)(moves.First<ncMove>().P0.X + 0.0), (float)(moves.First<ncMove>().P0.Y + 0.0), (float)(moves.First<ncMove>().P0.Z + 0.0)));
				this.VertexCount++;
				this.Vertices.Add(new OpenTK.Vector3((float)(moves.First<ncMove>().P0.X + toolN[0] * dcut), (float)(moves.First<ncMove>().P0.Y + toolN[1] * dcut), (float)(moves.First<ncMove>().P0.Z + toolN[2] * dcut)));
				this.VertexCount++;
				// Each move adds its end point, then that point moved along the tool direction at
				// the end point by a depth interpolated linearly: dcut + (i + 1) / n * (dcut2 -
				// dcut). Example with dcut 2, dcut2 4 and two moves: move 0 gets 3 and move 1 gets
				// 4, so the last pair always uses the end depth.
				for (int i = 0; i < moves.Count; i++)
				{
					double[] moveToolN = kinematics.GetToolN(moves[i].Mode, moves[i].P, moves[i].A, kinematics.Rot, kinematics.Ori);
					this.Vertices.Add(new OpenTK.Vector3((float)(moves[i].P.X + 0.0), (float)(moves[i].P.Y + 0.0), (float)(moves[i].P.Z + 0.0))); this.VertexCount++;
					this.Vertices.Add(new OpenTK.Vector3((float)(moves[i].P.X + moveToolN[0] * (dcut + (double)(i + 1) / moves.Count * (dcut2 - dcut))), (float)(moves[i].P.Y + moveToolN[1] * (dcut + (double)(i + 1) / moves.Count * (dcut2 - dcut))), (float)(moves[i].P.Z + moveToolN[2] * (dcut + (double)(i + 1) / moves.Count * (dcut2 - dcut))))); this.VertexCount++;
				}
				// One normal per vertex pair, added twice so normals line up with vertices. Pair j
				// uses the cross product of (j + 1 - j) and (j + 2 - j). The final pair has no
				// next vertex, so it reuses vertices j - 2, j - 1 and j and ends up with the same
				// normal as the pair before it. Coincident points give a zero cross product, which
				// Normalize turns into non-finite components.
				int j = 0;
				while (j < 2 * moves.Count + 2)
				{
					OpenTK.Vector3 left;
					OpenTK.Vector3 right;
					if (j == 2 * moves.Count)
					{
						left = this.Vertices[j - 1] - this.Vertices[j - 2];
						right = this.Vertices[j] - this.Vertices[j - 2];
					}
					else
					{
						left = this.Vertices[j + 1] - this.Vertices[j];
						right = this.Vertices[j + 2] - this.Vertices[j];
					}
					OpenTK.Vector3 normal = OpenTK.Vector3.Cross(left, right);
					normal.Normalize();
					this.Normals.Add(normal);
					this.Normals.Add(normal);
					j += 2;
				}
				// Two triangles per quad between pair (k - 3, k - 2) and pair (k - 1, k): (k - 3,
				// k - 2, k - 1) and (k, k - 1, k - 2), wound the same way. Example with n = 2: k =
				// 3 gives 0, 1, 2 and 3, 2, 1, and k = 5 gives 2, 3, 4 and 5, 4, 3, twelve indices
				// in all.
				int k = 3;
				while (k < 2 * moves.Count + 2)
				{
					this.Indices.Add(k - 3);
					this.Indices.Add(k - 2);
					this.Indices.Add(k - 1);
					this.Indices.Add(k);
					this.Indices.Add(k - 1);
					this.Indices.Add(k - 2);
					this.IndexCount += 6;
					k += 2;
				}
			}

			/// <summary>
			/// Build raises the counts alongside their lists, and GetIndices reads IndexCount.
			/// </summary>
			internal int IndexCount = 0;
			internal int VertexCount = 0;
			internal int Tag = 0;
			internal List<int> Indices = new List<int>();
			internal List<Vector3> Vertices = new List<Vector3>();
			internal List<Vector3> Normals = new List<Vector3>();
		}
		/// <summary>
		/// Wireframe of the raw stock. A block becomes its 12 box edges plus grid lines on the top
		/// face, and a cylinder becomes the edges of a revolved profile. Only edge lists are
		/// filled, so FaceIndexCount stays 0 and the color argument goes to EdgeColor alone. A
		/// stock of type None gets no geometry.
		/// </summary>
		internal class StockObject : ToolpathScene.SceneObject
		{
			internal StockObject(System.Drawing.Color color, ncStock stock)
			{
				float step = 0.09817477f;
				this.EdgeColor = new OpenTK.Vector3(color.R / 255f, color.G / 255f, color.B / 255f);
				if (stock.Type != ncStock.StockType.None)
				{
					if (stock.Type == ncStock.StockType.Block)
					{
						// Corners 0 to 3 lie at Min.Z and corners 4 to 7 at Max.Z, in the same X
						// and Y order, so corner k + 4 sits directly above corner k.
						this.EdgeVertices.Add(new OpenTK.Vector3((float)stock.Min.X, (float)stock.Min.Y, (float)stock.Min.Z));
						this.EdgeVertices.Add(new OpenTK.Vector3((float)stock.Max.X, (float)stock.Min.Y, (float)stock.Min.Z));
						this.EdgeVertices.Add(new OpenTK.Vector3((float)stock.Max.X, (float)stock.Max.Y, (float)stock.Min.Z));
						this.EdgeVertices.Add(new OpenTK.Vector3((float)stock.Min.X, (float)stock.Max.Y, (float)stock.Min.Z));
						this.EdgeVertices.Add(new OpenTK.Vector3((float)stock.Min.X, (float)stock.Min.Y, (float)stock.Max.Z));
						this.EdgeVertices.Add(new OpenTK.Vector3((float)stock.Max.X, (float)stock.Min.Y, (float)stock.Max.Z));
						this.EdgeVertices.Add(new OpenTK.Vector3((float)stock.Max.X, (float)stock.Max.Y, (float)stock.Max.Z));
						this.EdgeVertices.Add(new OpenTK.Vector3((float)stock.Min.X, (float)stock.Max.Y, (float)stock.Max.Z));
						this.EdgeVertexCount += 8;
						// Pairs 0-1, 1-2, 2-3 and 3-0 outline the lower rectangle, the next four
						// outline the upper one, and the last four join corner k to corner k + 4:
						// 24 indices for 12 segments.
						this.EdgeIndices.Add(0);
						this.EdgeIndices.Add(1);
						this.EdgeIndices.Add(1);
						this.EdgeIndices.Add(2);
						this.EdgeIndices.Add(2);
						this.EdgeIndices.Add(3);
						this.EdgeIndices.Add(3);
						this.EdgeIndices.Add(0);
						this.EdgeIndices.Add(4);
						this.EdgeIndices.Add(5);
						this.EdgeIndices.Add(5);
						this.EdgeIndices.Add(6);
						this.EdgeIndices.Add(6);
						this.EdgeIndices.Add(7);
						this.EdgeIndices.Add(7);
						this.EdgeIndices.Add(4);
						this.EdgeIndices.Add(0);
						this.EdgeIndices.Add(4);
						this.EdgeIndices.Add(1);
						this.EdgeIndices.Add(5);
						this.EdgeIndices.Add(2);
						this.EdgeIndices.Add(6);
						this.EdgeIndices.Add(3);
						this.EdgeIndices.Add(7);
						this.EdgeIndexCount += 24;
						// Grid lines parallel to Y on the top face, one every GridSpacing.X
						// starting at Min.X. Example: Min.X 0, Max.X 100 and spacing 10 give 10
						// lines at 0, 10, up to 90; i stops at lineCount - 1, so no grid line is
						// placed at Max.X. A count of 1000 or more skips the grid in this
						// direction entirely, and a negative count adds none.
						int lineCount = (int)Math.Floor((stock.Max.X - stock.Min.X) / stock.GridSpacing.X);
						if (lineCount < 1000)
						{
							for (int i = 0; i < lineCount; i++)
							{
								this.EdgeVertices.Add(new OpenTK.Vector3((float)(stock.Min.X + i * stock.GridSpacing.X), (float)stock.Min.Y, (float)stock.Max.Z));
								this.EdgeVertices.Add(new OpenTK.Vector3((float)(stock.Min.X + i * stock.GridSpacing.X), (float)stock.Max.Y, (float)stock.Max.Z));
								// New pairs index from the running EdgeVertexCount, which already
								// counts the 8 corners and the grid points added earlier, so each
								// line addresses its own two vertices.
								this.EdgeIndices.Add(this.EdgeVertexCount);
								this.EdgeIndices.Add(this.EdgeVertexCount + 1);
								this.EdgeVertexCount += 2;
								this.EdgeIndexCount += 2;
							}
						}
						// The same scheme for lines parallel to X, stepping GridSpacing.Y from
						// Min.Y.
						lineCount = (int)Math.Floor((stock.Max.Y - stock.Min.Y) / stock.GridSpacing.Y);
						if (lineCount < 1000)
						{
							for (int i = 0; i < lineCount; i++)
							{
								this.EdgeVertices.Add(new OpenTK.Vector3((float)stock.Min.X, (float)(stock.Min.Y + i * stock.GridSpacing.Y), (float)stock.Max.Z));
								this.EdgeVertices.Add(new OpenTK.Vector3((float)stock.Max.X, (float)(stock.Min.Y + i * stock.GridSpacing.Y), (float)stock.Max.Z));
								this.EdgeIndices.Add(this.EdgeVertexCount);
								this.EdgeIndices.Add(this.EdgeVertexCount + 1);
								this.EdgeVertexCount += 2;
								this.EdgeIndexCount += 2;
							}
						}
					}
					else
					{
						// Cylinder stock: a three-point profile is revolved about axis 0, 1 or 2
						// for CylinderX, CylinderY or CylinderZ, and only the resulting edges are
						// kept. Any other type leaves the mesh empty.
						MeshTools.Mesh mesh = new MeshTools.Mesh();
						List<ncProfile> profile;
						if (stock.Type == ncStock.StockType.CylinderX)
						{
							profile = new List<ncProfile>();
							{
								// The X profile starts at 0 in its first coordinate at Min.X,
								// steps out to Max.Z, then runs at Max.Z from Min.X to Max.X. The
								// Y case uses Max.Z with the Y bounds, and the Z case uses Max.X
								// with the Z bounds.
								profile.Add(new ncProfile(BeldeNia.ncProfile.ProfileType.MoveTo, new ncCoord2d(0.0, stock.Min.X), new ncCoord2d(0.0, 0.0)));
								profile.Add(new ncProfile(BeldeNia.ncProfile.ProfileType.LineTo, new ncCoord2d(stock.Max.Z, stock.Min.X), new ncCoord2d(0.0, 0.0)));
								profile.Add(new ncProfile(BeldeNia.ncProfile.ProfileType.LineTo, new ncCoord2d(stock.Max.Z, stock.Max.X), new ncCoord2d(0.0, 0.0)));
							}
							MeshTools.RevolveProfileLines(profile, ref mesh, 0, step);
						}
						else
						{
							if (stock.Type == ncStock.StockType.CylinderY)
							{
								profile = new List<ncProfile>();
								{
									profile.Add(new ncProfile(BeldeNia.ncProfile.ProfileType.MoveTo, new ncCoord2d(0.0, stock.Min.Y), new ncCoord2d(0.0, 0.0)));
									profile.Add(new ncProfile(BeldeNia.ncProfile.ProfileType.LineTo, new ncCoord2d(stock.Max.Z, stock.Min.Y), new ncCoord2d(0.0, 0.0)));
									profile.Add(new ncProfile(BeldeNia.ncProfile.ProfileType.LineTo, new ncCoord2d(stock.Max.Z, stock.Max.Y), new ncCoord2d(0.0, 0.0)));
								}
								MeshTools.RevolveProfileLines(profile, ref mesh, 1, step);
							}
							else
							{
								if (stock.Type == ncStock.StockType.CylinderZ)
								{
									profile = new List<ncProfile>();
									{
										profile.Add(new ncProfile(BeldeNia.ncProfile.ProfileType.MoveTo, new ncCoord2d(0.0, stock.Min.Z), new ncCoord2d(0.0, 0.0)));
										profile.Add(new ncProfile(BeldeNia.ncProfile.ProfileType.LineTo, new ncCoord2d(stock.Max.X, stock.Min.Z), new ncCoord2d(0.0, 0.0)));
										profile.Add(new ncProfile(BeldeNia.ncProfile.ProfileType.LineTo, new ncCoord2d(stock.Max.X, stock.Max.Z), new ncCoord2d(0.0, 0.0)));
									}
									MeshTools.RevolveProfileLines(profile, ref mesh, 2, step);
								}
							}
						}
						foreach (MeshTools.Edge edge in mesh.Edges)
						{
							this.EdgeVertices.Add(new OpenTK.Vector3(edge.Start[0], edge.Start[1], edge.Start[2]));
							this.EdgeVertices.Add(new OpenTK.Vector3(edge.End[0], edge.End[1], edge.End[2]));
							this.EdgeVertexCount += 2;
						}
						// Edge indices here are sequential, as in MeshObject.
						for (int i = 0; i < this.EdgeVertexCount; i++)
						{
							this.EdgeIndices.Add(i);
							this.EdgeIndexCount++;
						}
						// Eight more indices, four extra segments, are appended at fixed vertex
						// positions in the revolved edge list. They address positions up to 448,
						// so that list must hold at least 449 vertices.
						this.EdgeIndices.Add(0);
						this.EdgeIndices.Add(256);
						this.EdgeIndices.Add(64);
						this.EdgeIndices.Add(320);
						this.EdgeIndices.Add(128);
						this.EdgeIndices.Add(384);
						this.EdgeIndices.Add(192);
						this.EdgeIndices.Add(448);
						this.EdgeIndexCount += 8;
					}
				}
			}
		}
		/// <summary>
		/// Polyline through a run of moves. It carries a CutSweep when the run has cut depth and
		/// kinematics were given. Vertices are the first move's start point followed by each move's
		/// end point.
		/// </summary>
		internal class ToolpathLine
		{
			internal OpenTK.Vector3 LineColor;
			/// <summary>
			/// Comes from the first move's MoveGuid, or is passed directly to the key-only
			/// constructor.
			/// </summary>
			internal string Key;
			internal int IndexCount = 0;
			internal int VertexCount = 0;
			internal int Tag = 0;
			internal List<int> Indices = new List<int>();
			internal List<Vector3> Vertices = new List<Vector3>();
			internal ToolpathScene.CutSweep Sweep = null;
			/// <summary>
			/// Same copy and shift as the scene objects' index getters.
			/// </summary>
			internal int[] GetIndices(int offset = 0)
			{
				int[] result;
				if (this.IndexCount < 1)
				{
					result = new int[0];
				}
				else
				{
					int[] indices = new int[this.IndexCount];
					for (int i = 0; i < this.IndexCount; i++)
					{
						indices[i] = this.Indices[i] + offset;
					}
					result = indices;
				}
				return result;
			}

			/// <summary>
			/// Untransformed minimum over the indexed vertices, starting from 1E+09 in each axis
			/// rather than float.MaxValue, so an empty line reports (1E+09, 1E+09, 1E+09). No
			/// matrix is applied; the Vector4 wrapper only carries X, Y and Z through.
			/// </summary>
			internal OpenTK.Vector3 GetMinBounds()
			{
				OpenTK.Vector3 result = new OpenTK.Vector3(1E+09f, 1E+09f, 1E+09f);
				OpenTK.Vector3[] vertices = this.Vertices.ToArray();
				int[] indices = this.GetIndices(0).ToArray<int>();
				for (int i = 0; i < this.IndexCount; i++)
				{
					OpenTK.Vector4 point = new OpenTK.Vector4(vertices[indices[i]], 1f);
					result.X = Math.Min(point.X, result.X);
					result.Y = Math.Min(point.Y, result.Y);
					result.Z = Math.Min(point.Z, result.Z);
				}
				return result;
			}
			/// <summary>
			/// Maximum counterpart, starting from -1E+09; an empty line reports (-1E+09, -1E+09,
			/// -1E+09).
			/// </summary>
			internal OpenTK.Vector3 GetMaxBounds()
			{
				OpenTK.Vector3 result = new OpenTK.Vector3(-1E+09f, -1E+09f, -1E+09f);
				OpenTK.Vector3[] vertices = this.Vertices.ToArray();
				int[] indices = this.GetIndices(0).ToArray<int>();
				for (int i = 0; i < this.IndexCount; i++)
				{
					OpenTK.Vector4 point = new OpenTK.Vector4(vertices[indices[i]], 1f);
					result.X = Math.Max(point.X, result.X);
					result.Y = Math.Max(point.Y, result.Y);
					result.Z = Math.Max(point.Z, result.Z);
				}
				return result;
			}
			/// <summary>
			/// Appends P0 of the first move, then P of each move, and links vertex i to vertex i +
			/// 1 for each move, so n moves give n + 1 vertices and 2n indices. Example: three moves
			/// give vertices 0 to 3 and segments 0-1, 1-2 and 2-3.
			/// </summary>
			private void AddMoves(List<ncMove> moves)
			{
				this.Vertices.Add(new OpenTK.Vector3((float)moves.First<ncMove>().P0.X, (float)moves.First<ncMove>().P0.Y, (float)moves.First<ncMove>().P0.Z));
				this.VertexCount++;
				for (int i = 0; i < moves.Count<ncMove>(); i++)
				{
					this.Vertices.Add(new OpenTK.Vector3((float)moves[i].P.X, (float)moves[i].P.Y, (float)moves[i].P.Z));
					this.VertexCount++;
					this.Indices.Add(i);
					this.Indices.Add(i + 1);
					this.IndexCount += 2;
				}
			}
			/// <summary>
			/// Creates an empty line that carries only a key. The colour stays black and no sweep
			/// is made.
			/// </summary>
			internal ToolpathLine(string key)
			{
				this.Key = key;
			}
			/// <summary>
			/// An empty moves list leaves every field at its default, including a null Key.
			/// Otherwise the colour is scaled to 0 to 1 and the polyline is built. A sweep is added
			/// only when the first move's Dcut0 and the last move's Dcut both exceed 1E-06 in
			/// magnitude and kinematics is supplied.
			/// </summary>
			internal ToolpathLine(List<ncMove> moves, System.Drawing.Color color, ncKin kinematics = null)
			{
				if (moves.Any<ncMove>())
				{
					this.LineColor = new OpenTK.Vector3(color.R / 255f, color.G / 255f, color.B / 255f);
					this.Key = moves.First<ncMove>().MoveGuid;
					this.AddMoves(moves);
					// Depths within 1E-06 of zero count as none. CutSweep reads only the first and
					// last depths, so a run that starts or ends at zero depth gets no sweep.
					if (Math.Abs(moves.First<ncMove>().Dcut0) > 1E-06 && Math.Abs(moves.Last<ncMove>().Dcut) > 1E-06 && kinematics != null)
					{
						this.Sweep = new ToolpathScene.CutSweep();
						this.Sweep.Build(moves, kinematics);
					}
				}
			}
		}
		/// <summary>
		/// Holds three unit vectors along X, Y and Z. It adds no geometry, so its face and edge
		/// lists stay empty.
		/// </summary>
		internal class AxisFrame : ToolpathScene.SceneObject
		{
			private OpenTK.Vector3 xAxis = OpenTK.Vector3.Zero;
			private OpenTK.Vector3 yAxis = OpenTK.Vector3.Zero;
			private OpenTK.Vector3 zAxis = OpenTK.Vector3.Zero;
		internal AxisFrame()
		{
			this.xAxis = new OpenTK.Vector3(1f, 0f, 0f);
			this.yAxis = new OpenTK.Vector3(0f, 1f, 0f);
			this.zAxis = new OpenTK.Vector3(0f, 0f, 1f);
		}
		}
		/// <summary>
		/// Shape drawn at a viewport-based position. A negative axis gives a fixed box-like solid
		/// with faces and edges; any other axis gives an arrow revolved about that axis, with faces
		/// only. SetMatrix pins the translation to a spot derived from the viewport, and
		/// UpdateScale sets the W entry of Transform.
		/// </summary>
		internal class CutterShape : SceneObject
		{
			/// <summary>
			/// Divides the W entry in UpdateScale and scales the 0.3 margin in SetMatrix. It starts
			/// at 1, and nothing in this file changes it.
			/// </summary>
			internal float ScaleFactor = 1f;

			internal CutterShape(OpenTK.Vector3 color, int axis, float size = 1f)
			{
				MeshTools.Mesh mesh = new MeshTools.Mesh();
				this.FillColor = color;
				// Edges are drawn dark grey (0.25, 0.25, 0.25) whatever the fill colour.
				this.EdgeColor = new OpenTK.Vector3(0.25f, 0.25f, 0.25f);
				float step = 0.0981747732f;
				// The negative-axis branch adds 92 literal triangles, all with coordinates in -5
				// to 5. Triangles lying in the planes x, y or z = ±5 make up six flat sides, and
				// the rest fill the strips and corners between them. Vertices are halved when
				// copied out, so the finished shape spans -2.5 to 2.5.
				if (axis < 0)
				{
					// Each block sets three corners, computes the normal and adds triangle.Copy(),
					// then the next block starts a new Triangle. These first 16 triangles all have
					// negative z values, from -5 to -2.633975.
					MeshTools.Triangle triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(3.5f, 2.633975f, -5f);
					triangle.Vertex1 = new OpenTK.Vector3(2.633975f, 3.5f, -5f);
					triangle.Vertex2 = new OpenTK.Vector3(5f, 2.633975f, -3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(5f, 2.633975f, -3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(2.633975f, 3.5f, -5f);
					triangle.Vertex2 = new OpenTK.Vector3(2.633975f, 5f, -3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(5f, 2.633975f, -3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(2.633975f, 5f, -3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(5f, 3.5f, -2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(5f, 3.5f, -2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(2.633975f, 5f, -3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(3.5f, 5f, -2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-2.633975f, 3.5f, -5f);
					triangle.Vertex1 = new OpenTK.Vector3(-3.5f, 2.633975f, -5f);
					triangle.Vertex2 = new OpenTK.Vector3(-2.633975f, 5f, -3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-2.633975f, 5f, -3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(-3.5f, 2.633975f, -5f);
					triangle.Vertex2 = new OpenTK.Vector3(-5f, 2.633975f, -3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-2.633975f, 5f, -3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(-5f, 2.633975f, -3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(-3.5f, 5f, -2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-3.5f, 5f, -2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(-5f, 2.633975f, -3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(-5f, 3.5f, -2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(2.633975f, -3.5f, -5f);
					triangle.Vertex1 = new OpenTK.Vector3(3.5f, -2.633975f, -5f);
					triangle.Vertex2 = new OpenTK.Vector3(2.633975f, -5f, -3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(2.633975f, -5f, -3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(3.5f, -2.633975f, -5f);
					triangle.Vertex2 = new OpenTK.Vector3(5f, -2.633975f, -3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(2.633975f, -5f, -3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(5f, -2.633975f, -3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(3.5f, -5f, -2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(3.5f, -5f, -2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(5f, -2.633975f, -3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(5f, -3.5f, -2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-3.5f, -2.633975f, -5f);
					triangle.Vertex1 = new OpenTK.Vector3(-2.633975f, -3.5f, -5f);
					triangle.Vertex2 = new OpenTK.Vector3(-5f, -2.633975f, -3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-5f, -2.633975f, -3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(-2.633975f, -3.5f, -5f);
					triangle.Vertex2 = new OpenTK.Vector3(-2.633975f, -5f, -3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-5f, -2.633975f, -3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(-2.633975f, -5f, -3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(-5f, -3.5f, -2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-5f, -3.5f, -2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(-2.633975f, -5f, -3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(-3.5f, -5f, -2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					// The next 16 triangles use the same patterns with positive z values.
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(3.5f, 2.633975f, 5f);
					triangle.Vertex1 = new OpenTK.Vector3(5f, 2.633975f, 3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(2.633975f, 3.5f, 5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(2.633975f, 3.5f, 5f);
					triangle.Vertex1 = new OpenTK.Vector3(5f, 2.633975f, 3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(2.633975f, 5f, 3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(5f, 2.633975f, 3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(5f, 3.5f, 2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(2.633975f, 5f, 3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(2.633975f, 5f, 3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(5f, 3.5f, 2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(3.5f, 5f, 2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-2.633975f, 3.5f, 5f);
					triangle.Vertex1 = new OpenTK.Vector3(-2.633975f, 5f, 3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(-3.5f, 2.633975f, 5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-3.5f, 2.633975f, 5f);
					triangle.Vertex1 = new OpenTK.Vector3(-2.633975f, 5f, 3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(-5f, 2.633975f, 3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-2.633975f, 5f, 3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(-3.5f, 5f, 2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(-5f, 2.633975f, 3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-5f, 2.633975f, 3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(-3.5f, 5f, 2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(-5f, 3.5f, 2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(2.633975f, -3.5f, 5f);
					triangle.Vertex1 = new OpenTK.Vector3(2.633975f, -5f, 3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(3.5f, -2.633975f, 5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(3.5f, -2.633975f, 5f);
					triangle.Vertex1 = new OpenTK.Vector3(2.633975f, -5f, 3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(5f, -2.633975f, 3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(2.633975f, -5f, 3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(3.5f, -5f, 2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(5f, -2.633975f, 3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(5f, -2.633975f, 3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(3.5f, -5f, 2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(5f, -3.5f, 2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-3.5f, -2.633975f, 5f);
					triangle.Vertex1 = new OpenTK.Vector3(-5f, -2.633975f, 3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(-2.633975f, -3.5f, 5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-2.633975f, -3.5f, 5f);
					triangle.Vertex1 = new OpenTK.Vector3(-5f, -2.633975f, 3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(-2.633975f, -5f, 3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-5f, -2.633975f, 3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(-5f, -3.5f, 2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(-2.633975f, -5f, 3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-2.633975f, -5f, 3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(-5f, -3.5f, 2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(-3.5f, -5f, 2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					// Triangles lying in the plane y = -5.
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-3.5f, -5f, 2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(2.633975f, -5f, 3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(-2.633975f, -5f, 3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(2.633975f, -5f, 3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(-3.5f, -5f, 2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(3.5f, -5f, 2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(3.5f, -5f, 2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(-3.5f, -5f, 2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(-3.5f, -5f, -2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(3.5f, -5f, 2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(-3.5f, -5f, -2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(3.5f, -5f, -2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(3.5f, -5f, -2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(-3.5f, -5f, -2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(-2.633975f, -5f, -3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(3.5f, -5f, -2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(-2.633975f, -5f, -3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(2.633975f, -5f, -3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					// Triangles lying in the plane x = -5.
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-5f, -2.633975f, 3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(-5f, 2.633975f, 3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(-5f, -3.5f, 2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-5f, -3.5f, 2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(-5f, 2.633975f, 3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(-5f, 3.5f, 2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-5f, -3.5f, 2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(-5f, 3.5f, 2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(-5f, -3.5f, -2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-5f, -3.5f, -2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(-5f, 3.5f, 2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(-5f, 3.5f, -2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-5f, -3.5f, -2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(-5f, 3.5f, -2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(-5f, -2.633975f, -3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-5f, -2.633975f, -3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(-5f, 3.5f, -2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(-5f, 2.633975f, -3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					// Strips that join neighbouring sides, with two coordinates taking magnitudes
					// 3.5 and 5.
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(3.5f, -5f, -2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(5f, -3.5f, -2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(3.5f, -5f, 2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(3.5f, -5f, 2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(5f, -3.5f, -2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(5f, -3.5f, 2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-5f, 3.5f, 2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(-3.5f, 5f, 2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(-5f, 3.5f, -2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-5f, 3.5f, -2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(-3.5f, 5f, 2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(-3.5f, 5f, -2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					// Triangles lying in the plane x = 5.
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(5f, 2.633975f, 3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(5f, -2.633975f, 3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(5f, 3.5f, 2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(5f, 3.5f, 2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(5f, -2.633975f, 3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(5f, -3.5f, 2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(5f, 3.5f, 2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(5f, -3.5f, 2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(5f, 3.5f, -2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(5f, 3.5f, -2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(5f, -3.5f, 2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(5f, -3.5f, -2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(5f, 3.5f, -2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(5f, -3.5f, -2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(5f, 2.633975f, -3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(5f, 2.633975f, -3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(5f, -3.5f, -2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(5f, -2.633975f, -3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					// Triangles lying in the plane y = 5.
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(3.5f, 5f, 2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(-2.633975f, 5f, 3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(2.633975f, 5f, 3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-2.633975f, 5f, 3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(3.5f, 5f, 2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(-3.5f, 5f, 2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-3.5f, 5f, 2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(3.5f, 5f, 2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(3.5f, 5f, -2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-3.5f, 5f, 2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(3.5f, 5f, -2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(-3.5f, 5f, -2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-3.5f, 5f, -2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(3.5f, 5f, -2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(2.633975f, 5f, -3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-3.5f, 5f, -2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(2.633975f, 5f, -3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(-2.633975f, 5f, -3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					// More joining strips, up to the z = -5 side.
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(3.5f, 5f, 2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(5f, 3.5f, 2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(3.5f, 5f, -2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(3.5f, 5f, -2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(5f, 3.5f, 2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(5f, 3.5f, -2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-3.5f, -5f, 2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(-5f, -3.5f, 2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(-3.5f, -5f, -2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-3.5f, -5f, -2.633975f);
					triangle.Vertex1 = new OpenTK.Vector3(-5f, -3.5f, 2.633975f);
					triangle.Vertex2 = new OpenTK.Vector3(-5f, -3.5f, -2.633975f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-2.633975f, 5f, -3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(2.633975f, 5f, -3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(-2.633975f, 3.5f, -5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-2.633975f, 3.5f, -5f);
					triangle.Vertex1 = new OpenTK.Vector3(2.633975f, 5f, -3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(2.633975f, 3.5f, -5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(5f, -2.633975f, -3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(3.5f, -2.633975f, -5f);
					triangle.Vertex2 = new OpenTK.Vector3(5f, 2.633975f, -3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(5f, 2.633975f, -3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(3.5f, -2.633975f, -5f);
					triangle.Vertex2 = new OpenTK.Vector3(3.5f, 2.633975f, -5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					// Triangles lying in the plane z = -5, followed by more joining strips.
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(3.5f, 2.633975f, -5f);
					triangle.Vertex1 = new OpenTK.Vector3(-2.633975f, 3.5f, -5f);
					triangle.Vertex2 = new OpenTK.Vector3(2.633975f, 3.5f, -5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-2.633975f, 3.5f, -5f);
					triangle.Vertex1 = new OpenTK.Vector3(3.5f, 2.633975f, -5f);
					triangle.Vertex2 = new OpenTK.Vector3(-3.5f, 2.633975f, -5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-3.5f, 2.633975f, -5f);
					triangle.Vertex1 = new OpenTK.Vector3(3.5f, 2.633975f, -5f);
					triangle.Vertex2 = new OpenTK.Vector3(3.5f, -2.633975f, -5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-3.5f, 2.633975f, -5f);
					triangle.Vertex1 = new OpenTK.Vector3(3.5f, -2.633975f, -5f);
					triangle.Vertex2 = new OpenTK.Vector3(-3.5f, -2.633975f, -5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-3.5f, -2.633975f, -5f);
					triangle.Vertex1 = new OpenTK.Vector3(3.5f, -2.633975f, -5f);
					triangle.Vertex2 = new OpenTK.Vector3(2.633975f, -3.5f, -5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-3.5f, -2.633975f, -5f);
					triangle.Vertex1 = new OpenTK.Vector3(2.633975f, -3.5f, -5f);
					triangle.Vertex2 = new OpenTK.Vector3(-2.633975f, -3.5f, -5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-5f, 2.633975f, -3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(-3.5f, 2.633975f, -5f);
					triangle.Vertex2 = new OpenTK.Vector3(-5f, -2.633975f, -3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-5f, -2.633975f, -3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(-3.5f, 2.633975f, -5f);
					triangle.Vertex2 = new OpenTK.Vector3(-3.5f, -2.633975f, -5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(2.633975f, -5f, -3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(-2.633975f, -5f, -3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(2.633975f, -3.5f, -5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(2.633975f, -3.5f, -5f);
					triangle.Vertex1 = new OpenTK.Vector3(-2.633975f, -5f, -3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(-2.633975f, -3.5f, -5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-2.633975f, 5f, 3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(-2.633975f, 3.5f, 5f);
					triangle.Vertex2 = new OpenTK.Vector3(2.633975f, 5f, 3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(2.633975f, 5f, 3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(-2.633975f, 3.5f, 5f);
					triangle.Vertex2 = new OpenTK.Vector3(2.633975f, 3.5f, 5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(5f, -2.633975f, 3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(5f, 2.633975f, 3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(3.5f, -2.633975f, 5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(3.5f, -2.633975f, 5f);
					triangle.Vertex1 = new OpenTK.Vector3(5f, 2.633975f, 3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(3.5f, 2.633975f, 5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					// Triangles lying in the plane z = 5, followed by the last joining strips.
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(2.633975f, 3.5f, 5f);
					triangle.Vertex1 = new OpenTK.Vector3(-2.633975f, 3.5f, 5f);
					triangle.Vertex2 = new OpenTK.Vector3(3.5f, 2.633975f, 5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(3.5f, 2.633975f, 5f);
					triangle.Vertex1 = new OpenTK.Vector3(-2.633975f, 3.5f, 5f);
					triangle.Vertex2 = new OpenTK.Vector3(-3.5f, 2.633975f, 5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(3.5f, 2.633975f, 5f);
					triangle.Vertex1 = new OpenTK.Vector3(-3.5f, 2.633975f, 5f);
					triangle.Vertex2 = new OpenTK.Vector3(3.5f, -2.633975f, 5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(3.5f, -2.633975f, 5f);
					triangle.Vertex1 = new OpenTK.Vector3(-3.5f, 2.633975f, 5f);
					triangle.Vertex2 = new OpenTK.Vector3(-3.5f, -2.633975f, 5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(3.5f, -2.633975f, 5f);
					triangle.Vertex1 = new OpenTK.Vector3(-3.5f, -2.633975f, 5f);
					triangle.Vertex2 = new OpenTK.Vector3(2.633975f, -3.5f, 5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(2.633975f, -3.5f, 5f);
					triangle.Vertex1 = new OpenTK.Vector3(-3.5f, -2.633975f, 5f);
					triangle.Vertex2 = new OpenTK.Vector3(-2.633975f, -3.5f, 5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-5f, 2.633975f, 3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(-5f, -2.633975f, 3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(-3.5f, 2.633975f, 5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-3.5f, 2.633975f, 5f);
					triangle.Vertex1 = new OpenTK.Vector3(-5f, -2.633975f, 3.5f);
					triangle.Vertex2 = new OpenTK.Vector3(-3.5f, -2.633975f, 5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(2.633975f, -5f, 3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(2.633975f, -3.5f, 5f);
					triangle.Vertex2 = new OpenTK.Vector3(-2.633975f, -5f, 3.5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					triangle = new MeshTools.Triangle();
					triangle.Vertex0 = new OpenTK.Vector3(-2.633975f, -5f, 3.5f);
					triangle.Vertex1 = new OpenTK.Vector3(2.633975f, -3.5f, 5f);
					triangle.Vertex2 = new OpenTK.Vector3(-2.633975f, -3.5f, 5f);
					triangle.ComputeNormal();
					mesh.Triangles.Add(triangle.Copy());
					// Edges are derived with 0.95, where the loaded meshes in this file use 0.8.
					mesh.ComputeEdges(0.95f);
					foreach (MeshTools.Triangle face in mesh.Triangles)
					{
						this.FaceNormals.AddRange(Enumerable.Repeat<OpenTK.Vector3>(new OpenTK.Vector3(face.Normal[0], face.Normal[1], face.Normal[2]), 3));
						// Every vertex and edge end is halved here, so the -5 to 5 literals become
						// -2.5 to 2.5. Normals are kept as computed, because uniform halving does
						// not change their direction.
						this.FaceVertices.Add(new OpenTK.Vector3(face.Vertex0[0] / 2f, face.Vertex0[1] / 2f, face.Vertex0[2] / 2f));
						this.FaceVertices.Add(new OpenTK.Vector3(face.Vertex1[0] / 2f, face.Vertex1[1] / 2f, face.Vertex1[2] / 2f));
						this.FaceVertices.Add(new OpenTK.Vector3(face.Vertex2[0] / 2f, face.Vertex2[1] / 2f, face.Vertex2[2] / 2f));
						this.FaceVertexCount += 3;
					}
					for (int i = 0; i < this.FaceVertexCount; i++)
					{
						this.FaceIndices.Add(i);
						this.FaceIndexCount++;
					}
					foreach (MeshTools.Edge edge in mesh.Edges)
					{
						this.EdgeVertices.Add(new OpenTK.Vector3(edge.Start[0] / 2f, edge.Start[1] / 2f, edge.Start[2] / 2f));
						this.EdgeVertices.Add(new OpenTK.Vector3(edge.End[0] / 2f, edge.End[1] / 2f, edge.End[2] / 2f));
						this.EdgeVertexCount += 2;
					}
					for (int i = 0; i < this.EdgeVertexCount; i++)
					{
						this.EdgeIndices.Add(i);
						this.EdgeIndexCount++;
					}
				}
				else
				{
					// Arrow profile in units of size: a shaft of radius 0.4 from 0 to 5, a step
					// out to a head of radius 0.8, and a close to a point at 8. With size 2 the
					// point sits at 16. No edges are derived in this branch, so the arrow has
					// faces only.
					float shaftRadius = size * 0.4f;
					float shaftLength = size * 5f;
					float headRadius = size * 0.8f;
					float headLength = size * 3f;
					List<ncProfile> profile = new List<ncProfile>();
					{
						profile.Add(new ncProfile(BeldeNia.ncProfile.ProfileType.MoveTo, new ncCoord2d(0.0, 0.0), new ncCoord2d(0.0, 0.0)));
						profile.Add(new ncProfile(BeldeNia.ncProfile.ProfileType.LineTo, new ncCoord2d(shaftRadius, 0.0), new ncCoord2d(0.0, 0.0)));
						profile.Add(new ncProfile(BeldeNia.ncProfile.ProfileType.LineTo, new ncCoord2d(shaftRadius, shaftLength), new ncCoord2d(0.0, 0.0)));
						profile.Add(new ncProfile(BeldeNia.ncProfile.ProfileType.LineTo, new ncCoord2d(headRadius, shaftLength), new ncCoord2d(0.0, 0.0)));
						profile.Add(new ncProfile(BeldeNia.ncProfile.ProfileType.LineTo, new ncCoord2d(0.0, (shaftLength + headLength)), new ncCoord2d(0.0, 0.0)));
					}
					MeshTools.RevolveProfileWithArcs(profile, ref mesh, axis, step, step);
					foreach (MeshTools.Triangle face in mesh.Triangles)
					{
						this.FaceNormals.AddRange(Enumerable.Repeat<OpenTK.Vector3>(new OpenTK.Vector3(face.Normal[0], face.Normal[1], face.Normal[2]), 3));
						this.FaceVertices.Add(new OpenTK.Vector3(face.Vertex0[0], face.Vertex0[1], face.Vertex0[2]));
						this.FaceVertices.Add(new OpenTK.Vector3(face.Vertex1[0], face.Vertex1[1], face.Vertex1[2]));
						this.FaceVertices.Add(new OpenTK.Vector3(face.Vertex2[0], face.Vertex2[1], face.Vertex2[2]));
						this.FaceVertexCount += 3;
					}
					for (int i = 0; i < this.FaceVertexCount; i++)
					{
						this.FaceIndices.Add(i);
						this.FaceIndexCount++;
					}
				}
			}
			/// <summary>
			/// Ignores the passed matrix and returns only Transform, so this shape does not pick up
			/// the combined matrix the base version would give.
			/// </summary>
			internal override OpenTK.Matrix4 TransformBy(OpenTK.Matrix4 matrix)
			{
				return this.Transform;
			}
			/// <summary>
			/// Keeps the passed matrix but overwrites its translation row: X = -(width / height) *
			/// scale + 0.3 * ScaleFactor * scale, Y = -scale + 0.3 * ScaleFactor * scale, Z = 0.
			/// Example: width 800, height 600, scale 10 and ScaleFactor 1 give X = -13.33 + 3 =
			/// -10.33 and Y = -7. A height of 0 makes X non-finite.
			/// </summary>
			internal override void SetMatrix(OpenTK.Matrix4 matrix, float scale = 0f, float width = 0f, float height = 0f)
			{
				this.Matrix = matrix;
				this.Matrix[3, 0] = -1f * (width / height) * scale + 0.3f * this.ScaleFactor * scale;
				this.Matrix[3, 1] = -1f * scale + 0.3f * this.ScaleFactor * scale;
				this.Matrix[3, 2] = 0f;
			}
			/// <summary>
			/// Sets only the W entry of Transform to 30 / scale / ScaleFactor; scale 15 with
			/// ScaleFactor 2 gives 1. The other arguments are ignored.
			/// </summary>
			internal override void UpdateScale(OpenTK.Matrix4 matrix, float scale = 0f, float width = 0f, float height = 0f)
			{
				this.Transform[3, 3] = 30f / scale / this.ScaleFactor;
			}
		}
		/// <summary>
		/// Small line glyph placed at the same viewport anchor as CutterShape and then nudged along
		/// one row of the view matrix, chosen by its kind. SetMatrix resets Matrix to identity and
		/// UpdateScale writes its translation and W, so UpdateScale must run after SetMatrix each
		/// time or its placement is lost.
		/// </summary>
		internal class AxisGlyph : SceneObject
		{
			/// <summary>
			/// The kind picks both the lines built in the constructor and the row of the view
			/// matrix that UpdateScale follows: Square uses row 0, Arrow row 1 and Triangle row 2.
			/// </summary>
			internal enum GlyphKind : int
			{
				Square,
				Arrow,
				Triangle
			}
			internal GlyphKind Kind;
			/// <summary>
			/// Recomputed from scratch in every UpdateScale call; only X and Y are used.
			/// </summary>
			internal OpenTK.Vector3 Offset = new OpenTK.Vector3(0f, 0f, 0f);
			internal float ScaleFactor = 1f;
			/// <summary>
			/// Builds the glyph's lines at the origin for the requested kind. Any value outside the
			/// three members gets arrow lines.
			/// </summary>
			internal AxisGlyph(GlyphKind kind, OpenTK.Vector3 color, float size = 1f)
			{
				if (kind == GlyphKind.Square)
				{
					this.Kind = GlyphKind.Square;
					this.AddSquareLines(color, default(OpenTK.Vector3), size);
				}
				else if (kind == GlyphKind.Arrow)
				{
					this.Kind = GlyphKind.Arrow;
					this.AddArrowLines(color, default(OpenTK.Vector3), size);
				}
				else if (kind == GlyphKind.Triangle)
				{
					this.Kind = GlyphKind.Triangle;
					this.AddTriangleLines(color, default(OpenTK.Vector3), size);
				}
				else
				{
					this.AddArrowLines(color, default(OpenTK.Vector3), size);
				}
			}
			/// <summary>
			/// As in CutterShape, returns Transform alone.
			/// </summary>
			internal override OpenTK.Matrix4 TransformBy(OpenTK.Matrix4 matrix)
			{
				return this.Transform;
			}
			/// <summary>
			/// Discards the argument and resets Matrix to identity, which clears the translation
			/// and W that UpdateScale wrote.
			/// </summary>
			internal override void SetMatrix(OpenTK.Matrix4 matrix, float scale = 0f, float width = 0f, float height = 0f)
			{
				this.Matrix = OpenTK.Matrix4.Identity;
			}
			/// <summary>
			/// Starts from CutterShape's anchor, X = -(width / height) * scale + 0.3 * ScaleFactor
			/// * scale and Y = -scale + 0.3 * ScaleFactor * scale. It then adds 0.24 * ScaleFactor
			/// * scale times the first two entries of view-matrix row 0, 1 or 2, which under
			/// OpenTK's row-vector convention are where world X, Y or Z is mapped. Example: width
			/// 800, height 600, scale 10, ScaleFactor 1, Square with matrix[0, 0] = 1 and matrix[0,
			/// 1] = 0 gives X = -10.33 + 2.4 = -7.93 and Y = -7.
			/// </summary>
			internal override void UpdateScale(OpenTK.Matrix4 matrix, float scale = 0f, float width = 0f, float height = 0f)
			{
				this.Offset.X = -1f * (width / height) * scale + 0.3f * this.ScaleFactor * scale;
				this.Offset.Y = -1f * scale + 0.3f * this.ScaleFactor * scale;
				if (this.Kind == GlyphKind.Square)
				{
					this.Offset.X += 0.24f * this.ScaleFactor * matrix[0, 0] * scale;
					this.Offset.Y += 0.24f * this.ScaleFactor * matrix[0, 1] * scale;
				}
				else
				{
					if (this.Kind == GlyphKind.Arrow)
					{
						this.Offset.X += 0.24f * this.ScaleFactor * matrix[1, 0] * scale;
						this.Offset.Y += 0.24f * this.ScaleFactor * matrix[1, 1] * scale;
					}
					else
					{
						if (this.Kind == GlyphKind.Triangle)
						{
							this.Offset.X += 0.24f * this.ScaleFactor * matrix[2, 0] * scale;
							this.Offset.Y += 0.24f * this.ScaleFactor * matrix[2, 1] * scale;
						}
					}
				}
				this.Matrix[3, 0] = this.Offset.X;
				this.Matrix[3, 1] = this.Offset.Y;
				// Matrix takes its W entry from the view matrix, while Transform gets 30 / scale /
				// ScaleFactor as in CutterShape.
				this.Matrix[3, 3] = matrix[3, 3];
				this.Transform[3, 3] = 30f / scale / this.ScaleFactor;
			}
			/// <summary>
			/// Four vertices and two segments, relative to origin: from the origin to (size, size),
			/// and from (size, 0) to (0, size). The two segments cross at the centre.
			/// </summary>
			private void AddSquareLines(OpenTK.Vector3 color, OpenTK.Vector3 origin, float size)
			{
				this.EdgeColor = color;
				this.EdgeVertices.Add(new OpenTK.Vector3(origin.X, origin.Y, origin.Z));
				this.EdgeVertices.Add(new OpenTK.Vector3(origin.X + size, origin.Y + size, origin.Z));
				this.EdgeVertices.Add(new OpenTK.Vector3(origin.X + size, origin.Y, origin.Z));
				this.EdgeVertices.Add(new OpenTK.Vector3(origin.X, origin.Y + size, origin.Z));
				this.EdgeVertexCount += 4;
				this.EdgeIndices.Add(0);
				this.EdgeIndices.Add(1);
				this.EdgeIndices.Add(2);
				this.EdgeIndices.Add(3);
				this.EdgeIndexCount += 4;
			}
			/// <summary>
			/// Eight vertices in two three-segment paths. The first runs from (0, size) down to (0,
			/// 0.25 size), across to (0.25 size, 0) and on to (size, 0). The second runs from
			/// (size, size) down to about (size, -0.35 size), then to (0.75 size, -0.6 size) and
			/// (0.25 size, -0.6 size). Vertices 3 and 4 are not joined, which keeps the two paths
			/// apart.
			/// </summary>
			private void AddArrowLines(OpenTK.Vector3 color, OpenTK.Vector3 origin, float size)
			{
				this.EdgeColor = color;
				this.EdgeVertices.Add(new OpenTK.Vector3(origin.X, origin.Y + size, origin.Z));
				this.EdgeVertices.Add(new OpenTK.Vector3(origin.X, origin.Y + 0.25f * size, origin.Z));
				this.EdgeVertices.Add(new OpenTK.Vector3(origin.X + 0.25f * size, origin.Y, origin.Z));
				this.EdgeVertices.Add(new OpenTK.Vector3(origin.X + size, origin.Y, origin.Z));
				this.EdgeVertices.Add(new OpenTK.Vector3(origin.X + size, origin.Y + size, origin.Z));
				this.EdgeVertices.Add(new OpenTK.Vector3(origin.X + size, origin.Y + -0.35000002f * size, origin.Z));
				this.EdgeVertices.Add(new OpenTK.Vector3(origin.X + 0.75f * size, origin.Y - 0.6f * size, origin.Z));
				this.EdgeVertices.Add(new OpenTK.Vector3(origin.X + 0.25f * size, origin.Y - 0.6f * size, origin.Z));
				this.EdgeVertexCount += 8;
				this.EdgeIndices.Add(0);
				this.EdgeIndices.Add(1);
				this.EdgeIndices.Add(1);
				this.EdgeIndices.Add(2);
				this.EdgeIndices.Add(2);
				this.EdgeIndices.Add(3);
				this.EdgeIndices.Add(4);
				this.EdgeIndices.Add(5);
				this.EdgeIndices.Add(5);
				this.EdgeIndices.Add(6);
				this.EdgeIndices.Add(6);
				this.EdgeIndices.Add(7);
				this.EdgeIndexCount += 12;
			}
			/// <summary>
			/// Four vertices joined as one three-segment path: (0, size) to (size, size),
			/// diagonally down to (0, 0), then across to (size, 0).
			/// </summary>
			private void AddTriangleLines(OpenTK.Vector3 color, OpenTK.Vector3 origin, float size)
			{
				this.EdgeColor = color;
				this.EdgeVertices.Add(new OpenTK.Vector3(origin.X, origin.Y + size, origin.Z));
				this.EdgeVertices.Add(new OpenTK.Vector3(origin.X + size, origin.Y + size, origin.Z));
				this.EdgeVertices.Add(new OpenTK.Vector3(origin.X, origin.Y, origin.Z));
				this.EdgeVertices.Add(new OpenTK.Vector3(origin.X + size, origin.Y, origin.Z));
				this.EdgeVertexCount += 4;
				this.EdgeIndices.Add(0);
				this.EdgeIndices.Add(1);
				this.EdgeIndices.Add(1);
				this.EdgeIndices.Add(2);
				this.EdgeIndices.Add(2);
				this.EdgeIndices.Add(3);
				this.EdgeIndexCount += 6;
			}
		}
		/// <summary>
		/// Plain holder for an index, a level and two matrices. The constructor stores level,
		/// transform and projection and always sets the index to 0.
		/// </summary>
		internal class FrameState
		{
			private int index;
			private int level;
			private OpenTK.Matrix4 transform;
			private OpenTK.Matrix4 projection;
			internal int GetIndex()
			{
				return this.index;
			}
			internal void SetIndex(int value)
			{
				this.index = value;
			}
			internal int GetLevel()
			{
				return this.level;
			}
			internal void SetLevel(int value)
			{
				this.level = value;
			}
			internal OpenTK.Matrix4 GetTransform()
			{
				return this.transform;
			}
			internal void SetTransform(OpenTK.Matrix4 value)
			{
				this.transform = value;
			}
			internal OpenTK.Matrix4 GetProjection()
			{
				return this.projection;
			}
			internal void SetProjection(OpenTK.Matrix4 value)
			{
				this.projection = value;
			}
			internal FrameState(int level, OpenTK.Matrix4 transform, OpenTK.Matrix4 projection)
			{
				this.SetIndex(0);
				this.SetLevel(level);
				this.SetTransform(transform);
				this.SetProjection(projection);
			}
		}
		/// <summary>
		/// Builds the bodies for one tool and returns them in order: a cone for a NULL tool,
		/// otherwise the cutter followed by a shaft unless the cutter came from STL, then a holder
		/// body whenever tool.Holder is not null. The list therefore holds 1 to 3 bodies and is
		/// never empty. Every body is visible, uses the Default style and carries tool.Nb, and the
		/// color argument is used only for the NULL cone.
		/// </summary>
		internal static List<ToolpathScene.ToolBody> BuildToolMeshes(ncTool tool, System.Drawing.Color color)
		{
			List<ToolpathScene.ToolBody> list = new List<ToolpathScene.ToolBody>();
			float step = 0.09817477f;
			// A NULL tool gets a generic cone with the given colour for both edges and fill.
			if (tool.Type == ncTool.ToolType.NULL)
			{
				ToolpathScene.ToolBody cone = new ToolpathScene.ToolBody();
				cone.IsVisible = true;
				cone.Style = ToolpathScene.SceneObject.RenderStyle.Default;
				cone.ToolNumber = tool.Nb;
				cone.EdgeColor = new OpenTK.Vector3(color.R / 255f, color.G / 255f, color.B / 255f);
				cone.FillColor = new OpenTK.Vector3(color.R / 255f, color.G / 255f, color.B / 255f);
				cone.BuildCone(1E+09f, 1f);
				list.Add(cone);
			}
			else
			{
				ToolpathScene.ToolBody cutter = new ToolpathScene.ToolBody();
				cutter.IsVisible = true;
				cutter.Style = ToolpathScene.SceneObject.RenderStyle.Default;
				cutter.ToolNumber = tool.Nb;
				MeshTools.Mesh mesh = new MeshTools.Mesh();
				if (tool.Type == ncTool.ToolType.STL)
				{
					// STL cutters load with a new default part position and derive edges with 0.8,
					// like MeshObject's optional edge pass.
					mesh = MeshTools.LoadMesh(tool.StlFileName, new ncPartPos());
					mesh.ComputeEdges(0.8f);
				}
				else
				{
					// Generated cutters revolve the cutter profile about axis index 2 twice into
					// the same mesh, once through the arcs call and once through the lines call.
					MeshTools.RevolveProfileWithArcs(tool.GetCutterGeo(), ref mesh, 2, step, step);
					MeshTools.RevolveProfileLines(tool.GetCutterGeo(), ref mesh, 2, step);
				}
				// The mount-angle rotation runs before any axis swap or mirror, so it applies in
				// the frame the mesh was built or loaded in. Each following branch tests a
				// different ToolAxis value, so at most one of them runs.
				MeshTools.Rotate(ref mesh, 0f, 0f, (float)tool.MountAngle);
				if (tool.Axis == ncTool.ToolAxis.X)
				{
					MeshTools.SwapXAndZ(ref mesh);
				}
				if (tool.Axis == ncTool.ToolAxis.Y)
				{
					MeshTools.SwapYAndZ(ref mesh);
				}
				if (tool.Axis == ncTool.ToolAxis.InvZ)
				{
					MeshTools.MirrorZ(ref mesh);
				}
				if (tool.Axis == ncTool.ToolAxis.InvY)
				{
					MeshTools.MirrorY(ref mesh);
				}
				if (tool.Axis == ncTool.ToolAxis.InvX)
				{
					MeshTools.MirrorX(ref mesh);
				}
				cutter.AddMesh(mesh);
				// Cutter edges are black, and the fill comes from tool.Color rather than the color
				// argument.
				cutter.EdgeColor = new OpenTK.Vector3(0f, 0f, 0f);
				cutter.FillColor = new OpenTK.Vector3(tool.Color.R / 255f, tool.Color.G / 255f, tool.Color.B / 255f);
				list.Add(cutter);
				// Only generated tools get a shaft. It goes through the same rotation and axis
				// handling as the cutter so the two stay aligned, and it is filled light grey
				// (0.8).
				if (tool.Type != ncTool.ToolType.STL)
				{
					ToolpathScene.ToolBody shaft = new ToolpathScene.ToolBody();
					shaft.IsVisible = true;
					shaft.Style = ToolpathScene.SceneObject.RenderStyle.Default;
					shaft.ToolNumber = tool.Nb;
					// A fresh mesh keeps the cutter's triangles out of the shaft.
					mesh = new MeshTools.Mesh();
					MeshTools.RevolveProfileWithArcs(tool.GetShaftGeo(), ref mesh, 2, step, step);
					MeshTools.RevolveProfileLines(tool.GetShaftGeo(), ref mesh, 2, step);
					MeshTools.Rotate(ref mesh, 0f, 0f, (float)tool.MountAngle);
					if (tool.Axis == ncTool.ToolAxis.X)
					{
						MeshTools.SwapXAndZ(ref mesh);
					}
					if (tool.Axis == ncTool.ToolAxis.Y)
					{
						MeshTools.SwapYAndZ(ref mesh);
					}
					if (tool.Axis == ncTool.ToolAxis.InvZ)
					{
						MeshTools.MirrorZ(ref mesh);
					}
					if (tool.Axis == ncTool.ToolAxis.InvY)
					{
						MeshTools.MirrorY(ref mesh);
					}
					if (tool.Axis == ncTool.ToolAxis.InvX)
					{
						MeshTools.MirrorX(ref mesh);
					}
					shaft.AddMesh(mesh);
					shaft.EdgeColor = new OpenTK.Vector3(0f, 0f, 0f);
					shaft.FillColor = new OpenTK.Vector3(0.8f, 0.8f, 0.8f);
					list.Add(shaft);
				}
			}
			// Any tool type with a holder gets a holder body, NULL tools included.
			ncHolder holder = tool.Holder;
			if (holder != null)
			{
				ToolpathScene.ToolBody holderBody = new ToolpathScene.ToolBody();
				holderBody.IsVisible = true;
				holderBody.Style = ToolpathScene.SceneObject.RenderStyle.Default;
				holderBody.ToolNumber = tool.Nb;
				MeshTools.Mesh mesh = new MeshTools.Mesh();
				// A non-empty StlFileName selects a loaded holder mesh; otherwise the tool's
				// holder profile is revolved like the cutter.
				if (holder.StlFileName != string.Empty)
				{
					mesh = MeshTools.LoadMesh(holder.StlFileName, new ncPartPos());
					mesh.ComputeEdges(0.8f);
				}
				else
				{
					MeshTools.RevolveProfileWithArcs(tool.GetHolderGeo(), ref mesh, 2, step, step);
					MeshTools.RevolveProfileLines(tool.GetHolderGeo(), ref mesh, 2, step);
				}
				// Only the holder is shifted by HeightComp along the third axis. The shift comes
				// before rotation and axis handling, so after a swap or mirror it follows the
				// tool's axis.
				MeshTools.Translate(ref mesh, 0f, 0f, (float)tool.HeightComp);
				MeshTools.Rotate(ref mesh, 0f, 0f, (float)tool.MountAngle);
				if (tool.Axis == ncTool.ToolAxis.X)
				{
					MeshTools.SwapXAndZ(ref mesh);
				}
				if (tool.Axis == ncTool.ToolAxis.Y)
				{
					MeshTools.SwapYAndZ(ref mesh);
				}
				if (tool.Axis == ncTool.ToolAxis.InvZ)
				{
					MeshTools.MirrorZ(ref mesh);
				}
				if (tool.Axis == ncTool.ToolAxis.InvY)
				{
					MeshTools.MirrorY(ref mesh);
				}
				if (tool.Axis == ncTool.ToolAxis.InvX)
				{
					MeshTools.MirrorX(ref mesh);
				}
				holderBody.AddMesh(mesh);
				holderBody.EdgeColor = new OpenTK.Vector3(0f, 0f, 0f);
				// Holder edges are black, and the fill comes from the holder's own colour.
				holderBody.FillColor = new OpenTK.Vector3(holder.Color.R / 255f, holder.Color.G / 255f, holder.Color.B / 255f);
				list.Add(holderBody);
			}
			return list;
		}
	}
}
