// Stand-in for the program's OpenGL renderer, which is not part of this source: a control that
// paints the ToolpathScene objects with GDI+ (faces, edges and toolpath lines) in a fixed
// isometric view fitted to the scene, through each object's TransformBy, SetMatrix, UpdateScale
// and bounds. No lighting, depth buffer or navigation.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MeshGeneration;
using OpenTK;

namespace RallanexAddon
{
    internal class SceneView : Control
    {
        internal List<ToolpathScene.SceneObject> Objects = new List<ToolpathScene.SceneObject>();
        internal List<ToolpathScene.ToolpathLine> Lines = new List<ToolpathScene.ToolpathLine>();

        internal SceneView()
        {
            DoubleBuffered = true;
            BackColor = Color.White;
        }

        private static bool IsOverlay(ToolpathScene.SceneObject item)
        {
            return item is ToolpathScene.CutterShape || item is ToolpathScene.AxisGlyph;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Width < 2 || Height < 2) return;
            // The view turns the scene -45 degrees about Z, then tilts it so Z points up.
            Matrix4 rotation = Matrix4.CreateRotationZ((float)(-Math.PI / 4)) * Matrix4.CreateRotationX((float)(-Math.PI / 2 + Math.Atan(1 / Math.Sqrt(2))));
            List<Vector3> corners = new List<Vector3>();
            foreach (ToolpathScene.SceneObject item in Objects.Where(o => !IsOverlay(o)))
            {
                Vector3 min = item.ComputeMinBounds(), max = item.ComputeMaxBounds();
                if (min.X <= max.X) corners.AddRange(new[] { min, max });
            }
            foreach (ToolpathScene.ToolpathLine line in Lines.Where(l => l.IndexCount > 0))
            {
                corners.AddRange(new[] { line.GetMinBounds(), line.GetMaxBounds() });
            }
            if (!corners.Any()) corners.AddRange(new[] { new Vector3(-1), new Vector3(1) });
            Vector3 low = corners.Aggregate(Vector3.ComponentMin), high = corners.Aggregate(Vector3.ComponentMax);
            Matrix4 view = Matrix4.CreateTranslation(-(low + high) / 2) * rotation;
            // The scale is the half height of the view in scene units.
            float scale = 1e-3f;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = Vector3.TransformPosition(new Vector3((i & 1) == 0 ? low.X : high.X, (i & 2) == 0 ? low.Y : high.Y, (i & 4) == 0 ? low.Z : high.Z), view);
                scale = Math.Max(scale, Math.Max(Math.Abs(corner.Y), Math.Abs(corner.X) * Height / Width) * 1.2f);
            }
            Graphics g = e.Graphics;
            foreach (ToolpathScene.SceneObject item in Objects.Where(o => o.IsVisible || IsOverlay(o)))
            {
                item.SetMatrix(view, scale, Width, Height);
                item.UpdateScale(view, scale, Width, Height);
                Matrix4 transform = IsOverlay(item) ? item.TransformBy(view) * item.GetMatrix() : item.TransformBy(view);
                Color fill = ToColor(item.FillColor);
                if (item.Style != ToolpathScene.SceneObject.RenderStyle.Outline)
                {
                    int[] faces = item.GetFaceIndices();
                    List<(float Depth, PointF[] Points, float Light)> triangles = new List<(float, PointF[], float)>();
                    for (int i = 0; i + 2 < faces.Length; i += 3)
                    {
                        Vector3[] p = { Project(item.FaceVertices[faces[i]], transform), Project(item.FaceVertices[faces[i + 1]], transform), Project(item.FaceVertices[faces[i + 2]], transform) };
                        Vector3 normal = Vector3.Cross(p[1] - p[0], p[2] - p[0]);
                        float light = normal.Length > 0 ? Math.Abs(normal.Z / normal.Length) : 1;
                        triangles.Add((p.Average(v => v.Z), p.Select(v => ToScreen(v, scale)).ToArray(), light));
                    }
                    int alpha = item.Style == ToolpathScene.SceneObject.RenderStyle.Transparent ? 96 : 255;
                    foreach (var triangle in triangles.OrderBy(t => t.Depth))
                    {
                        using (Brush brush = new SolidBrush(Color.FromArgb(alpha, (int)(fill.R * (0.5f + triangle.Light / 2)), (int)(fill.G * (0.5f + triangle.Light / 2)), (int)(fill.B * (0.5f + triangle.Light / 2)))))
                        {
                            g.FillPolygon(brush, triangle.Points);
                        }
                    }
                }
                int[] edges = item.GetEdgeIndices();
                using (Pen pen = new Pen(ToColor(item.EdgeColor)))
                {
                    for (int i = 0; i + 1 < edges.Length; i += 2)
                    {
                        g.DrawLine(pen, ToScreen(Project(item.EdgeVertices[edges[i]], transform), scale), ToScreen(Project(item.EdgeVertices[edges[i + 1]], transform), scale));
                    }
                }
            }
            foreach (ToolpathScene.ToolpathLine line in Lines)
            {
                if (line.Sweep != null)
                {
                    int[] faces = line.Sweep.GetIndices();
                    using (Brush brush = new SolidBrush(Color.FromArgb(64, ToColor(line.LineColor))))
                    {
                        for (int i = 0; i + 2 < faces.Length; i += 3)
                        {
                            g.FillPolygon(brush, new[] { faces[i], faces[i + 1], faces[i + 2] }.Select(k => ToScreen(Project(line.Sweep.Vertices[k], view), scale)).ToArray());
                        }
                    }
                }
                int[] indices = line.GetIndices();
                using (Pen pen = new Pen(ToColor(line.LineColor)))
                {
                    for (int i = 0; i + 1 < indices.Length; i += 2)
                    {
                        g.DrawLine(pen, ToScreen(Project(line.Vertices[indices[i]], view), scale), ToScreen(Project(line.Vertices[indices[i + 1]], view), scale));
                    }
                }
            }
        }

        // The homogeneous coordinate is divided out, which is how UpdateScale sizes the tool and
        // the corner markers.
        private static Vector3 Project(Vector3 point, Matrix4 transform)
        {
            Vector4 p = Vector4.Transform(new Vector4(point, 1f), transform);
            return p.W != 0 ? new Vector3(p.X / p.W, p.Y / p.W, p.Z / p.W) : p.Xyz;
        }

        private PointF ToScreen(Vector3 point, float scale)
        {
            float pixels = Height / 2f / scale;
            return new PointF(Width / 2f + point.X * pixels, Height / 2f - point.Y * pixels);
        }

        private static Color ToColor(Vector3 color)
        {
            return Color.FromArgb(Clamp(color.X), Clamp(color.Y), Clamp(color.Z));
        }

        private static int Clamp(float channel)
        {
            return Math.Max(0, Math.Min(255, (int)(channel * 255)));
        }
    }
}
