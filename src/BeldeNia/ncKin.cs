using System;
using System.Collections.Generic;

namespace BeldeNia
{
    public class ncKin
    {
        public bool TableX;
        public bool TableY;
        public bool TableZ;
        // The two rotary axes: A.X turns about Rot[0] through Ori[0], A.Y about Rot[1] through
        // Ori[1]; the first axis carries the second.
        public ncCoord[] Rot = { new ncCoord(1, 0, 0), new ncCoord(0, 0, 1) };
        public ncCoord[] Ori = { new ncCoord(), new ncCoord() };
        public ncCoord RefTranslation = new ncCoord();
        public ncCoord RefRotation = new ncCoord();
        public List<ncKinElement> Elements = new List<ncKinElement>();

        internal static bool IsHead(ncMove.KinMode mode, int axis)
        {
            return mode == ncMove.KinMode.HeadHead || (axis == 0 && mode == ncMove.KinMode.FourAxisHead) || (axis == 1 && mode == ncMove.KinMode.TableHead);
        }

        internal static bool IsTable(ncMove.KinMode mode, int axis)
        {
            return mode == ncMove.KinMode.TableTable || (axis == 0 && (mode == ncMove.KinMode.FourAxisTable || mode == ncMove.KinMode.TableHead));
        }

        /// <summary>
        /// The unit tool direction in the part's frame for the axis angles A (radians). A head axis
        /// turns the tool by its angle; a table axis turns the part, so the tool by minus its
        /// angle.
        /// </summary>
        public double[] GetToolN(ncMove.KinMode mode, ncCoord P, ncCoord A, ncCoord[] Rot, ncCoord[] Ori)
        {
            double[] n = { 0, 0, 1 };
            double[] angles = { A.X, A.Y };
            for (int axis = 1; axis >= 0; axis--)
            {
                if (IsHead(mode, axis)) n = Rotate(n, Rot[axis], angles[axis]);
            }
            for (int axis = 0; axis < 2; axis++)
            {
                if (IsTable(mode, axis)) n = Rotate(n, Rot[axis], -angles[axis]);
            }
            return n;
        }

        /// <summary>
        /// The tool tip in the part's frame for the programmed point P at angles A, with K the tool
        /// length vector from the tip to the spindle: each head axis swings the tip about its line
        /// (through Ori, taken from the spindle at zero angles), then each table axis turns the
        /// point about its line by minus its angle.
        /// </summary>
        internal double[] GetToolTip(ncMove.KinMode mode, ncCoord P, ncCoord A, ncCoord K)
        {
            double[] angles = { A.X, A.Y };
            double[] tip = { -K.X, -K.Y, -K.Z };
            for (int axis = 1; axis >= 0; axis--)
            {
                if (IsHead(mode, axis)) tip = RotateAbout(tip, Ori[axis], Rot[axis], angles[axis]);
            }
            tip = new[] { P.X + K.X + tip[0], P.Y + K.Y + tip[1], P.Z + K.Z + tip[2] };
            for (int axis = 0; axis < 2; axis++)
            {
                if (IsTable(mode, axis)) tip = RotateAbout(tip, Ori[axis], Rot[axis], -angles[axis]);
            }
            return tip;
        }

        private static double[] RotateAbout(double[] p, ncCoord origin, ncCoord axis, double angle)
        {
            double[] r = Rotate(new[] { p[0] - origin.X, p[1] - origin.Y, p[2] - origin.Z }, axis, angle);
            return new[] { r[0] + origin.X, r[1] + origin.Y, r[2] + origin.Z };
        }

        // Rodrigues' rotation of v about the direction axis.
        internal static double[] Rotate(double[] v, ncCoord axis, double angle)
        {
            double length = Math.Sqrt(axis.X * axis.X + axis.Y * axis.Y + axis.Z * axis.Z);
            double x = axis.X / length, y = axis.Y / length, z = axis.Z / length;
            double c = Math.Cos(angle), s = Math.Sin(angle);
            double dot = x * v[0] + y * v[1] + z * v[2];
            return new[]
            {
                v[0] * c + (y * v[2] - z * v[1]) * s + x * dot * (1 - c),
                v[1] * c + (z * v[0] - x * v[2]) * s + y * dot * (1 - c),
                v[2] * c + (x * v[1] - y * v[0]) * s + z * dot * (1 - c)
            };
        }
    }

    public static class ncFcts
    {
        /// <summary>
        /// Cuts an arc move into n linear pieces: in its plane about its centre C (CircularAPT
        /// about the normal CustomPlane), the third axis and the angles interpolated.
        /// </summary>
        public static List<ncMove> PolygonizeArc(ncMove move, int n, bool flag)
        {
            ncCoord normal = move.Type == ncMove.MoveType.CircularAPT ? move.CustomPlane
                : move.WorkPlane == ncMove.WorkingPlane.XZ ? new ncCoord(0, 1, 0)
                : move.WorkPlane == ncMove.WorkingPlane.YZ ? new ncCoord(1, 0, 0)
                : new ncCoord(0, 0, 1);
            double length = Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y + normal.Z * normal.Z);
            double[] axis = { normal.X / length, normal.Y / length, normal.Z / length };
            double[] r0 = { move.P0.X - move.C.X, move.P0.Y - move.C.Y, move.P0.Z - move.C.Z };
            double[] r1 = { move.P.X - move.C.X, move.P.Y - move.C.Y, move.P.Z - move.C.Z };
            double h0 = Dot(r0, axis), h1 = Dot(r1, axis);
            for (int i = 0; i < 3; i++)
            {
                r0[i] -= h0 * axis[i];
                r1[i] -= h1 * axis[i];
            }
            double radius0 = Math.Sqrt(Dot(r0, r0)), radius1 = Math.Sqrt(Dot(r1, r1));
            double[] cross = { r0[1] * r1[2] - r0[2] * r1[1], r0[2] * r1[0] - r0[0] * r1[2], r0[0] * r1[1] - r0[1] * r1[0] };
            double sweep = Math.Atan2(Dot(cross, axis), Dot(r0, r1));
            // Equal start and end make a full circle.
            if (move.Type == ncMove.MoveType.CircularCW)
            {
                if (sweep >= -1E-09) sweep -= 2 * Math.PI;
            }
            else if (sweep <= 1E-09)
            {
                sweep += 2 * Math.PI;
            }
            ncCoord axisCoord = new ncCoord(axis[0], axis[1], axis[2]);
            List<ncMove> list = new List<ncMove>();
            ncCoord previous = move.P0.Clone();
            ncCoord previousAngles = move.A0.Clone();
            for (int k = 1; k <= n; k++)
            {
                double t = (double)k / n;
                double[] r = ncKin.Rotate(r0, axisCoord, sweep * t);
                double scale = radius0 > 0 ? (radius0 + (radius1 - radius0) * t) / radius0 : 0;
                double h = h0 + (h1 - h0) * t;
                ncMove piece = move.Clone();
                piece.P0 = previous;
                piece.A0 = previousAngles;
                piece.P = k == n ? move.P.Clone() : new ncCoord(move.C.X + r[0] * scale + h * axis[0], move.C.Y + r[1] * scale + h * axis[1], move.C.Z + r[2] * scale + h * axis[2]);
                piece.A = new ncCoord(move.A0.X + (move.A.X - move.A0.X) * t, move.A0.Y + (move.A.Y - move.A0.Y) * t, move.A0.Z + (move.A.Z - move.A0.Z) * t);
                list.Add(piece);
                previous = piece.P.Clone();
                previousAngles = piece.A.Clone();
            }
            return list;
        }

        /// <summary>
        /// Cuts each move into n equal steps of P and A, and maps every step end to the tool tip in
        /// the part's frame (ncKin.GetToolTip), with the tool length vector KinCompensation.
        /// </summary>
        public static List<ncMove> PolygonizeFiveAxis(List<ncMove> moves, ncKin kin, int n, bool flag)
        {
            List<ncMove> list = new List<ncMove>();
            foreach (ncMove move in moves)
            {
                foreach (ncMove step in MeshGeneration.PathProcessor.Subdivide(move, n))
                {
                    double[] start = kin.GetToolTip(step.Mode, step.P0, step.A0, step.KinCompensation);
                    double[] end = kin.GetToolTip(step.Mode, step.P, step.A, step.KinCompensation);
                    step.P0 = new ncCoord(start[0], start[1], start[2]);
                    step.P = new ncCoord(end[0], end[1], end[2]);
                    list.Add(step);
                }
            }
            return list;
        }

        private static double Dot(double[] u, double[] v)
        {
            return u[0] * v[0] + u[1] * v[1] + u[2] * v[2];
        }
    }
}
