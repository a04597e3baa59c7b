using System;
using System.Collections.Generic;
using System.Drawing;

namespace BeldeNia
{
    public class ncTool
    {
        public enum ToolType { NULL, STL, CYLINDRICAL, BALL, BULL, TAPPER, TAPPER_BALL, DRILL }
        public enum ToolAxis { X, Y, Z, InvX, InvY, InvZ }

        public string Name;
        public int Nb;
        public Color Color;
        public double HeightComp;
        public double RadiusComp;
        public ToolType Type;
        public ToolAxis Axis = ToolAxis.Z;
        public string StlFileName = string.Empty;
        // H, L, D, RR, RZ, Alpha, Beta, D0, L0.
        public double[] Parameters = new double[9];
        public ncHolder Holder;
        public double MountAngle;

        public ncTool(string name, int nb, Color color)
        {
            Name = name;
            Nb = nb;
            Color = color;
            Type = ToolType.NULL;
        }

        public ncTool(string name, int nb, Color color, double heightComp, double radiusComp, string stlFileName, ncHolder holder)
            : this(name, nb, color)
        {
            HeightComp = heightComp;
            RadiusComp = radiusComp;
            StlFileName = stlFileName;
            Holder = holder;
            Type = ToolType.STL;
        }

        /// <summary>
        /// The type follows from the geometry: a point angle makes a drill, a taper angle a tapered
        /// tool (ball-nosed without a flat radius), no corner radius a cylinder, no flat radius a
        /// ball, and both a bull nose.
        /// </summary>
        public ncTool(string name, int nb, Color color, double heightComp, double radiusComp, double H, double L, double D, double RR, double RZ, double Alpha, double Beta, double D0, double L0, ncHolder holder)
            : this(name, nb, color)
        {
            HeightComp = heightComp;
            RadiusComp = radiusComp;
            Parameters = new double[] { H, L, D, RR, RZ, Alpha, Beta, D0, L0 };
            Holder = holder;
            if (Alpha != 0) Type = ToolType.DRILL;
            else if (Beta != 0) Type = RR == 0 ? ToolType.TAPPER_BALL : ToolType.TAPPER;
            else if (RZ == 0) Type = ToolType.CYLINDRICAL;
            else if (RR == 0) Type = ToolType.BALL;
            else Type = ToolType.BULL;
        }

        /// <summary>
        /// The cutter's profile from the tip (height 0) up to L: P.X is the radius, P.Y the height.
        /// </summary>
        public List<ncProfile> GetCutterGeo()
        {
            List<ncProfile> profile = new List<ncProfile>();
            if (Type == ToolType.NULL || Type == ToolType.STL)
            {
                return profile;
            }
            double H = Parameters[0], L = Parameters[1], D = Parameters[2], RR = Parameters[3], RZ = Parameters[4], Beta = Parameters[6] * Math.PI / 180.0;
            double radius = D / 2;
            profile.Add(Point(ncProfile.ProfileType.MoveTo, 0, 0));
            switch (Type)
            {
                case ToolType.CYLINDRICAL:
                    profile.Add(Point(ncProfile.ProfileType.LineTo, radius, 0));
                    break;
                case ToolType.BALL:
                    profile.Add(Arc(radius, radius, 0, radius));
                    break;
                case ToolType.BULL:
                    profile.Add(Point(ncProfile.ProfileType.LineTo, RR, 0));
                    profile.Add(Arc(RR + RZ, RZ, RR, RZ));
                    break;
                case ToolType.TAPPER:
                    profile.Add(Point(ncProfile.ProfileType.LineTo, RR, 0));
                    radius = RR + H * Math.Tan(Beta);
                    profile.Add(Point(ncProfile.ProfileType.LineTo, radius, H));
                    break;
                case ToolType.TAPPER_BALL:
                    // The taper touches the ball where the ball's normal is Beta below the
                    // horizontal.
                    double tangentHeight = RZ - RZ * Math.Sin(Beta);
                    profile.Add(Arc(RZ * Math.Cos(Beta), tangentHeight, 0, RZ));
                    radius = RZ * Math.Cos(Beta) + (H - tangentHeight) * Math.Tan(Beta);
                    profile.Add(Point(ncProfile.ProfileType.LineTo, radius, H));
                    break;
                case ToolType.DRILL:
                    profile.Add(Point(ncProfile.ProfileType.LineTo, radius, RZ));
                    break;
            }
            profile.Add(Point(ncProfile.ProfileType.LineTo, radius, L));
            return profile;
        }

        /// <summary>
        /// A cylinder of diameter D0 from L up to L0; none when either is 0.
        /// </summary>
        public List<ncProfile> GetShaftGeo()
        {
            List<ncProfile> profile = new List<ncProfile>();
            double L = Parameters[1], D0 = Parameters[7], L0 = Parameters[8];
            if (Type == ToolType.NULL || Type == ToolType.STL || D0 == 0 || L0 == 0)
            {
                return profile;
            }
            profile.Add(Point(ncProfile.ProfileType.MoveTo, 0, L));
            profile.Add(Point(ncProfile.ProfileType.LineTo, D0 / 2, L));
            profile.Add(Point(ncProfile.ProfileType.LineTo, D0 / 2, L0));
            profile.Add(Point(ncProfile.ProfileType.LineTo, 0, L0));
            return profile;
        }

        public List<ncProfile> GetHolderGeo()
        {
            return Holder == null ? new List<ncProfile>() : Holder.GetGeo();
        }

        internal static ncProfile Point(ncProfile.ProfileType type, double radius, double height)
        {
            return new ncProfile(type, new ncCoord2d(radius, height), new ncCoord2d(0, 0));
        }

        // Every arc of a tool profile turns upwards and outwards, counter-clockwise in the profile
        // plane.
        private static ncProfile Arc(double radius, double height, double centerRadius, double centerHeight)
        {
            return new ncProfile(ncProfile.ProfileType.ArcCCWTo, new ncCoord2d(radius, height), new ncCoord2d(centerRadius, centerHeight));
        }
    }

    public class ncHolder
    {
        public enum HolderType { STL, PARAMETRIC }

        public HolderType Type;
        public Color Color;
        public double HeightComp;
        public string StlFileName = string.Empty;
        // D1, D2, D3, D4, F1, F2, TAPPER.
        public double[] Parameters = new double[7];

        public ncHolder(Color color, double heightComp, string stlFileName)
        {
            Type = HolderType.STL;
            Color = color;
            HeightComp = heightComp;
            StlFileName = stlFileName;
        }

        /// <summary>
        /// A parametric holder is a stack from its bottom: a nose tapering from D1 to D2 over
        /// TAPPER, a collar D3 high F1, then a flange D4 high F2. Its height is the stack's.
        /// </summary>
        public ncHolder(Color color, double D1, double D2, double D3, double D4, double F1, double F2, double TAPPER)
        {
            Type = HolderType.PARAMETRIC;
            Color = color;
            Parameters = new double[] { D1, D2, D3, D4, F1, F2, TAPPER };
            HeightComp = TAPPER + F1 + F2;
        }

        internal List<ncProfile> GetGeo()
        {
            List<ncProfile> profile = new List<ncProfile>();
            if (Type == HolderType.STL)
            {
                return profile;
            }
            double D1 = Parameters[0], D2 = Parameters[1], D3 = Parameters[2], D4 = Parameters[3], F1 = Parameters[4], F2 = Parameters[5], TAPPER = Parameters[6];
            profile.Add(ncTool.Point(ncProfile.ProfileType.MoveTo, 0, 0));
            profile.Add(ncTool.Point(ncProfile.ProfileType.LineTo, D1 / 2, 0));
            profile.Add(ncTool.Point(ncProfile.ProfileType.LineTo, D2 / 2, TAPPER));
            profile.Add(ncTool.Point(ncProfile.ProfileType.LineTo, D3 / 2, TAPPER));
            profile.Add(ncTool.Point(ncProfile.ProfileType.LineTo, D3 / 2, TAPPER + F1));
            profile.Add(ncTool.Point(ncProfile.ProfileType.LineTo, D4 / 2, TAPPER + F1));
            profile.Add(ncTool.Point(ncProfile.ProfileType.LineTo, D4 / 2, TAPPER + F1 + F2));
            profile.Add(ncTool.Point(ncProfile.ProfileType.LineTo, 0, TAPPER + F1 + F2));
            return profile;
        }
    }
}
