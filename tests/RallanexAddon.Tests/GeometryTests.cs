/*
 * Checks the geometry the simulator builds: stacked tool display bodies, STL files loaded and
 * placed, arc profiles turned about the axis, tool-tip lengths under rotary kinematics, cut
 * sweeps, cutter outlines, tool directions, arcs cut into straight pieces and the feature edges of
 * a mesh. Most tests build their input in memory or in temporary files, then compare bounds,
 * counts or rounded coordinates against values worked out by hand. The tests that start from
 * G-code run it through ProgramTests.Run, so they go through the same static machine state as the
 * program tests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using BeldeNia;
using MeshGeneration;
using OpenTK;
using Xunit;

namespace RallanexAddon.Tests
{
    public class GeometryTests
    {
        /// <summary>
        /// Both helpers read Z from the body's bounding box, so the stacking test can compare where
        /// each body starts and ends.
        /// </summary>
        private static float MinZ(ToolpathScene.SceneObject body) => body.ComputeMinBounds().Z;
        private static float MaxZ(ToolpathScene.SceneObject body) => body.ComputeMaxBounds().Z;

        [Fact]
        public void ToolDisplayStacksCutterShaftAndHolder()
        {
            ncHolder holder = new ncHolder(Color.Gray, 20, 30, 40, 45, 10, 5, 15);
            ncTool tool = new ncTool("T", 1, Color.Gold, 50, 0, 30, 30, 10, 0, 5, 0, 0, 8, 50, holder);

            List<ToolpathScene.ToolBody> bodies = ToolpathScene.BuildToolMeshes(tool, Color.Black);

            Assert.Equal(3, bodies.Count);
            // The bodies stack end to end: 0 to 30, 30 to 50, then 50 to 80, so each one begins
            // where the one before it ends.
            Assert.Equal(new[] { 0f, 30f, 50f }, bodies.Select(b => (float)Math.Round(MinZ(b), 4)));
            Assert.Equal(new[] { 30f, 50f, 80f }, bodies.Select(b => (float)Math.Round(MaxZ(b), 4)));
            Assert.Equal(5, bodies[0].ComputeMaxBounds().X, 3);
            // The third body's X extent of 22.5 matches half of the 45 given to ncHolder.
            Assert.Equal(22.5, bodies[2].ComputeMaxBounds().X, 3);
        }

        /// <summary>
        /// Twelve triangles, two per side, of a 10-unit cube with one corner at the origin. The
        /// binary STL, the text STL and the edge test are all built from this table.
        /// </summary>
        private static readonly float[][] CubeFaces =
        {
            new float[] { 0,0,0, 10,10,0, 10,0,0 }, new float[] { 0,0,0, 0,10,0, 10,10,0 },
            new float[] { 0,0,10, 10,0,10, 10,10,10 }, new float[] { 0,0,10, 10,10,10, 0,10,10 },
            new float[] { 0,0,0, 10,0,0, 10,0,10 }, new float[] { 0,0,0, 10,0,10, 0,0,10 },
            new float[] { 0,10,0, 10,10,10, 10,10,0 }, new float[] { 0,10,0, 0,10,10, 10,10,10 },
            new float[] { 0,0,0, 0,0,10, 0,10,10 }, new float[] { 0,0,0, 0,10,10, 0,10,0 },
            new float[] { 10,0,0, 10,10,0, 10,10,10 }, new float[] { 10,0,0, 10,10,10, 10,0,10 },
        };

        [Fact]
        public void StlFilesLoadPlaced()
        {
            string binary = Path.GetTempFileName(), ascii = Path.GetTempFileName();
            using (BinaryWriter writer = new BinaryWriter(File.Create(binary)))
            {
                // Binary STL layout: an 80-byte header, a 32-bit triangle count, then for each
                // triangle a 12-byte normal (left as zeros here), nine floats and a 16-bit
                // attribute count.
                writer.Write(new byte[80]);
                writer.Write(CubeFaces.Length);
                foreach (float[] face in CubeFaces)
                {
                    writer.Write(new byte[12]);
                    foreach (float value in face) writer.Write(value);
                    writer.Write((ushort)0);
                }
            }
            // The same triangles written as ASCII STL. The invariant culture keeps the decimal
            // point from depending on the locale of the machine running the test.
            File.WriteAllLines(ascii, new[] { "solid cube" }.Concat(CubeFaces.SelectMany(f => new[]
            {
                "facet normal 0 0 0", "outer loop",
                string.Format(System.Globalization.CultureInfo.InvariantCulture, "vertex {0} {1} {2}", f[0], f[1], f[2]),
                string.Format(System.Globalization.CultureInfo.InvariantCulture, "vertex {0} {1} {2}", f[3], f[4], f[5]),
                string.Format(System.Globalization.CultureInfo.InvariantCulture, "vertex {0} {1} {2}", f[6], f[7], f[8]),
                "endloop", "endfacet"
            })).Concat(new[] { "endsolid cube" }));
            // A text file indented with tabs is still text.
            string tabbed = Path.GetTempFileName();
            // Each line gains a leading tab and each space becomes a tab.
            File.WriteAllLines(tabbed, File.ReadAllLines(ascii).Select(l => "\t" + l.Replace(' ', '\t')));
            // Centring X moves the 0..10 cube to -5..5, and the translation lifts Z by 5 to give
            // 5..15. Y is left at 0..10.
            ncPartPos position = new ncPartPos { CenteringTypeX = ncPartPos.CenteringType.Center, Translation = new ncCoord(0, 0, 5) };

            foreach (string file in new[] { binary, ascii, tabbed })
            {
                MeshTools.Mesh mesh = MeshTools.LoadMesh(file, position);
                Assert.Equal(12, mesh.Triangles.Count);
                // Twelve edges means only the cube's own edges are kept, not the diagonal across
                // each square side.
                Assert.Equal(12, mesh.Edges.Count);
                Assert.Equal(new[] { -5f, 5f, 0f, 10f, 5f, 15f }, new[] { MeshTools.MinX(mesh), MeshTools.MaxX(mesh), MeshTools.MinY(mesh), MeshTools.MaxY(mesh), MeshTools.MinZ(mesh), MeshTools.MaxZ(mesh) });
            }
            // Factors whose product is 1 still scale each axis.
            MeshTools.Mesh scaled = MeshTools.LoadMesh(binary, new ncPartPos { Scale = new ncCoord(2, 0.5, 1) });
            // Each axis is scaled on its own: 2 × 10 = 20 on X, 0.5 × 10 = 5 on Y, and Z stays at
            // 10.
            Assert.Equal(new[] { 20f, 5f, 10f }, new[] { MeshTools.MaxX(scaled), MeshTools.MaxY(scaled), MeshTools.MaxZ(scaled) });
        }

        [Fact]
        public void RevolvedArcsTurnTheirOwnWay()
        {
            // A counter-clockwise quarter from angle 0 up to the axis is a dome; a clockwise arc
            // from 45 degrees down through angle 0 is a barrel's side.
            MeshTools.Mesh dome = new MeshTools.Mesh(), barrel = new MeshTools.Mesh();
            MeshTools.RevolveProfileWithArcs(new List<ncProfile> { ncTool.Point(ncProfile.ProfileType.MoveTo, 10, 0), new ncProfile(ncProfile.ProfileType.ArcCCWTo, new ncCoord2d(0, 10), new ncCoord2d(0, 0)) }, ref dome, 2, 0.5f, 0.1f);
            MeshTools.RevolveProfileWithArcs(new List<ncProfile> { ncTool.Point(ncProfile.ProfileType.MoveTo, 6, 8), new ncProfile(ncProfile.ProfileType.ArcCWTo, new ncCoord2d(6, -8), new ncCoord2d(0, 0)) }, ref barrel, 2, 0.5f, 0.1f);
            // Values are rounded to one decimal because the arc is built from straight pieces. The
            // dome runs from Z 0 at radius 10 up to Z 10 on the axis.
            Assert.Equal(new[] { 0f, 10f, 10f }, new[] { MeshTools.MinZ(dome), MeshTools.MaxZ(dome), MeshTools.MaxX(dome) }.Select(v => (float)Math.Round(v, 1)));
            // The barrel's arc from (6, 8) to (6, -8) about the origin passes angle 0, so its
            // widest point reaches radius 10 even though neither end does.
            Assert.Equal(new[] { -8f, 8f, 10f }, new[] { MeshTools.MinZ(barrel), MeshTools.MaxZ(barrel), MeshTools.MaxX(barrel) }.Select(v => (float)Math.Round(v, 1)));
        }

        /// <summary>
        /// Tool 1 is the only tool, so the T1 in each program selects it. The moves go through tool
        /// compensation and then default kinematics, so their lengths follow the tool tip.
        /// </summary>
        private static List<ncMove> KinematicMoves(ncMove.KinMode mode, string program)
        {
            ncMachineDef def = new ncMachineDef { Mode = mode };
            List<ncMove> moves = ProgramTests.Run(program, def);
            PathProcessor.ApplyToolCompensation(ref moves, new List<ncTool> { new ncTool("T", 1, Color.Gold, 100, 0, 30, 30, 10, 5, 0, 0, 0, 0, 0, null) });
            PathProcessor.ApplyKinematics(ref moves, new ncKin());
            return moves;
        }

        [Fact]
        public void KinematicLengthFollowsTheToolTip()
        {
            // A head turning 90 degrees swings the tip, 100 below the pivot, through a quarter
            // circle; a table turning 90 degrees carries the point at Y 100 through one too.
            double quarter = 128 * 2 * 100 * Math.Sin(Math.PI / 4 / 128);
            // The expected length is 128 chords, each 2·100·sin(π/4/128), spanning the 90-degree
            // arc of radius 100. That is about 157.07, just under 50π.
            Assert.Equal(quarter, KinematicMoves(ncMove.KinMode.FourAxisHead, "T1\nG1 A90 F100").Last().Length, 6);
            Assert.Equal(quarter, KinematicMoves(ncMove.KinMode.FourAxisTable, "T1\nG0 Y100\nG1 A90 F100").Last().Length, 6);
            // In Standard mode the A turn doesn't move the tip, so the length is 0.
            Assert.Equal(0, KinematicMoves(ncMove.KinMode.Standard, "T1\nG1 A90 F100").Last().Length, 6);
        }

        [Fact]
        public void CutSweepHangsTheDepthAlongTheTool()
        {
            ncMachineDef def = new ncMachineDef { DepthCut = 2 };
            List<ncMove> moves = ProgramTests.Run("G1 X10 F100\nY10", def);

            ToolpathScene.ToolpathLine line = new ToolpathScene.ToolpathLine(moves, Color.Red, new ncKin());

            // Six vertices, two for each of the three path points (start, X10, X10 Y10). The last
            // vertex is the final point raised to Z 2 by the DepthCut. Twelve indices are two
            // triangles for each of the two segments.
            Assert.Equal(6, line.Sweep.VertexCount);
            Assert.Equal(new Vector3(10, 10, 2), line.Sweep.Vertices[5]);
            Assert.Equal(12, line.Sweep.IndexCount);
            // With the default definition and a single move, Sweep is null rather than empty.
            Assert.Null(new ToolpathScene.ToolpathLine(ProgramTests.Run("G1 X10 F100"), Color.Red, new ncKin()).Sweep);
        }

        [Fact]
        public void ToolProfilesEndWhereTheirGeometrySays()
        {
            // Each profile point is written as the first letter of its type (M, L, A) followed by
            // its end X,Y rounded to three places, so a whole outline compares as one string.
            string Points(ncTool tool) => string.Join(" ", tool.GetCutterGeo().Select(p => p.Type.ToString()[0] + "" + Math.Round(p.P.X, 3) + "," + Math.Round(p.P.Y, 3)));
            Assert.Equal("M0,0 L5,0 L5,30", Points(new ncTool("", 1, Color.Gold, 0, 0, 30, 30, 10, 5, 0, 0, 0, 0, 0, null)));
            // Moving the 5 one argument later turns the corner into an arc that ends at (5, 5).
            // Splitting it as 3 and 2 on the next line gives a flat out to X 3, then an arc of
            // radius 2.
            Assert.Equal("M0,0 A5,5 L5,30", Points(new ncTool("", 1, Color.Gold, 0, 0, 30, 30, 10, 0, 5, 0, 0, 0, 0, null)));
            Assert.Equal("M0,0 L3,0 A5,2 L5,30", Points(new ncTool("", 1, Color.Gold, 0, 0, 30, 30, 10, 3, 2, 0, 0, 0, 0, null)));
            // The 10 in this position makes the side lean outward, from X 5 at Z 0 to 5 + 20·tan
            // 10° ≈ 8.527 at Z 20.
            Assert.Equal("M0,0 L5,0 L8.527,20 L8.527,30", Points(new ncTool("", 1, Color.Gold, 0, 0, 20, 30, 10, 5, 0, 0, 10, 0, 0, null)));
            // The radius-2 arc stops where it meets the 10-degree side: 2·cos 10° ≈ 1.97 and 2 −
            // 2·sin 10° ≈ 1.653. The side then climbs to 1.97 + 18.347·tan 10° ≈ 5.205 at Z 20.
            Assert.Equal("M0,0 A1.97,1.653 L5.205,20 L5.205,30", Points(new ncTool("", 1, Color.Gold, 0, 0, 20, 30, 4, 0, 2, 0, 10, 0, 0, null)));
            // With 45 and 5 the corner becomes a straight chamfer to (5, 5) instead of an arc.
            Assert.Equal("M0,0 L5,5 L5,30", Points(new ncTool("", 1, Color.Gold, 0, 0, 30, 30, 10, 5, 5, 45, 0, 0, 0, null)));
            ncTool bull = new ncTool("", 1, Color.Gold, 0, 0, 30, 30, 10, 3, 2, 0, 0, 0, 0, null);
            // The arc's centre C sits at (3, 2), the end of the flat raised by the corner radius.
            Assert.Equal(3, bull.GetCutterGeo()[2].C.X);
            Assert.Equal(2, bull.GetCutterGeo()[2].C.Y);
            Assert.Empty(bull.GetShaftGeo());
            // A tool given an STL file name has no cutter outline of its own.
            Assert.Empty(new ncTool("", 1, Color.Gold, 0, 0, "x.stl", null).GetCutterGeo());
        }

        [Fact]
        public void ToolDirectionFollowsHeadAndTable()
        {
            ncKin kin = new ncKin();
            // Rounding to 9 places absorbs leftovers such as cos(π/2). Adding 0.0 turns -0 into 0,
            // so the joined string never shows "-0".
            string N(ncMove.KinMode mode, double a, double b) => string.Join(",", kin.GetToolN(mode, new ncCoord(), new ncCoord(a, b, 0), kin.Rot, kin.Ori).Select(v => Math.Round(v, 9) + 0.0));
            // Standard and Bevel ignore the angles and keep the tool along +Z.
            Assert.Equal("0,0,1", N(ncMove.KinMode.Standard, 1, 1));
            Assert.Equal("0,0,1", N(ncMove.KinMode.Bevel, 1, 1));
            // A quarter turn tips a head-mounted tool to -Y. Turning the table instead gives the
            // opposite direction relative to the part, +Y.
            Assert.Equal("0,-1,0", N(ncMove.KinMode.FourAxisHead, Math.PI / 2, 1));
            Assert.Equal("0,1,0", N(ncMove.KinMode.FourAxisTable, Math.PI / 2, 1));
            // Both on the table: the part turns about X, then about its own Z.
            Assert.Equal("1,0,0", N(ncMove.KinMode.TableTable, Math.PI / 2, Math.PI / 2));
            Assert.Equal("0,-1,0", N(ncMove.KinMode.HeadHead, Math.PI / 2, Math.PI / 2));
            Assert.Equal("0,1,0", N(ncMove.KinMode.TableHead, Math.PI / 2, Math.PI / 2));
        }

        [Fact]
        public void ArcPiecesLieOnTheArcAndEndAtItsEnd()
        {
            ncMove arc = ProgramTests.Run("G1 X10 F100\nG3 X0 Y10 Z5 I-10 J0").Last();
            List<ncMove> pieces = ncFcts.PolygonizeArc(arc, 8, false);
            // Eight pieces over the 90-degree arc are 11.25 degrees (π/16) each, and Z rises 5 / 8
            // = 0.625 per piece.
            Assert.Equal(8, pieces.Count);
            Assert.All(pieces, p => Assert.Equal(10, Math.Sqrt(p.P.X * p.P.X + p.P.Y * p.P.Y), 9));
            Assert.Equal(new[] { 10 * Math.Cos(Math.PI / 16), 10 * Math.Sin(Math.PI / 16), 0.625 }.Select(v => Math.Round(v, 9)), new[] { pieces[0].P.X, pieces[0].P.Y, pieces[0].P.Z }.Select(v => Math.Round(v, 9)));
            Assert.Equal(new[] { 0.0, 10, 5 }, new[] { pieces[7].P.X, pieces[7].P.Y, pieces[7].P.Z }.Select(v => Math.Round(v, 9)));
            // Each piece starts exactly where the previous one ends.
            Assert.Equal(pieces[6].P.X, pieces[7].P0.X);
            // A clockwise arc to its own start is a whole circle.
            Assert.Equal(-10, ncFcts.PolygonizeArc(ProgramTests.Run("G1 X10 F100\nG2 I-10 J0").Last(), 4, false)[1].P.X, 9);
        }

        [Fact]
        public void FeatureEdgesSkipFlatDiagonals()
        {
            MeshTools.Mesh mesh = new MeshTools.Mesh();
            foreach (float[] f in CubeFaces)
            {
                MeshTools.Triangle t = new MeshTools.Triangle { Vertex0 = new Vector3(f[0], f[1], f[2]), Vertex1 = new Vector3(f[3], f[4], f[5]), Vertex2 = new Vector3(f[6], f[7], f[8]) };
                t.ComputeNormal();
                mesh.Triangles.Add(t);
            }
            // With normals computed and a 0.8 threshold, only the 12 cube edges remain, each 10
            // long. The diagonals between coplanar triangles are dropped.
            mesh.ComputeEdges(0.8f);
            Assert.Equal(12, mesh.Edges.Count);
            Assert.All(mesh.Edges, e => Assert.Equal(10, (e.End - e.Start).Length, 4));
            // Removing a triangle leaves its diagonal bordering one triangle only. That diagonal
            // now counts as an edge, which makes 13.
            mesh.Triangles.RemoveAt(0);
            mesh.ComputeEdges(0.8f);
            Assert.Equal(13, mesh.Edges.Count);
        }
    }
}
