/*
 * Defines the data the simulation works on: coordinates, moves, variables, offset tables, the
 * machine definition, stock, part placement, kinematic elements, profiles, lexer entries and
 * meshes. Most are public mutable fields with defaults set at declaration. The Clone methods first
 * copy with MemberwiseClone and then replace the listed reference fields with copies of their own,
 * so editing a clone's coordinates, tables or stock leaves the source alone. ncPart, ncKinElement,
 * ncLexerEntry, ncProfile and the mesh types have no Clone, so their references are shared
 * wherever they are passed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace BeldeNia
{
    /// <summary>
    /// A mutable triple used for points, angle sets and vectors; the parameterless constructor
    /// leaves all three at zero.
    /// </summary>
    public class ncCoord
    {
        public double X;
        public double Y;
        public double Z;

        public ncCoord() { }

        public ncCoord(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public ncCoord Clone()
        {
            // Every field is a double, so this copy is fully independent.
            return (ncCoord)MemberwiseClone();
        }
    }

    public class ncCoord2d
    {
        public double X;
        public double Y;

        public ncCoord2d(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// One segment of the path: from P0 to P, with angles A0 to A and arc centre C.
    /// </summary>
    public class ncMove
    {
        public enum MoveType { Undefined, Rapid, Linear, CircularCW, CircularCCW, CircularAPT }
        // The five-axis modes give the second rotary axis a meaning: both axes on the table, both
        // on the head, or the first on the table and the second on the head.
        public enum KinMode { Standard, Bevel, FourAxisTable, FourAxisHead, TableTable, HeadHead, TableHead }
        public enum KinDefinition { Angles, DirVector }
        public enum WorkingPlane { XY, XZ, YZ, CUSTOM }
        public enum ArcType { Absolute, Relative, RelativetoEnd, IJKPersistent, ThreePoints, CenterAngle, TargetAngle }
        public enum MaterialSide { None, Left, Right }

        public int Line;
        public int Block;
        public int ToolNb;
        public MoveType Type;
        public KinMode Mode;
        public KinDefinition KinDef;
        public WorkingPlane WorkPlane;
        public MaterialSide MatSide;
        public ncCoord P = new ncCoord();
        public ncCoord P0 = new ncCoord();
        public ncCoord A = new ncCoord();
        public ncCoord A0 = new ncCoord();
        public ncCoord C = new ncCoord();
        /// <summary>
        /// Null unless set; Clone copies it only when present.
        /// </summary>
        public ncCoord CustomPlane;
        /// <summary>
        /// The tool length vector that the kinematics uses to move from the programmed point to the
        /// tool tip.
        /// </summary>
        public ncCoord KinCompensation = new ncCoord();
        public double R, F, S, Dcut, Dcut0, Length, MoveTime, ProgressTime, ProgressLength, Progress;
        public double StartParameter, EndParameter, RadiusOffset0, RadiusOffset;
        public string MoveGuid = string.Empty;
        public List<ncVar> Vars = new List<ncVar>();
        internal MeshGeneration.PathProcessor.BevelState BevelStart;
        internal MeshGeneration.PathProcessor.BevelState BevelEnd;

        public ncMove Clone()
        {
            // Each coordinate is copied, so changing a piece's P0 or P, as the arc splitter does,
            // leaves the source move unchanged.
            ncMove move = (ncMove)MemberwiseClone();
            move.P = P.Clone();
            move.P0 = P0.Clone();
            move.A = A.Clone();
            move.A0 = A0.Clone();
            move.C = C.Clone();
            move.CustomPlane = CustomPlane?.Clone();
            move.KinCompensation = KinCompensation.Clone();
            // The list and each variable are copied, but a variable's Value object is still
            // shared.
            move.Vars = Vars.Select(v => v.Clone()).ToList();
            move.BevelStart = BevelStart?.Clone();
            move.BevelEnd = BevelEnd?.Clone();
            return move;
        }
    }

    public class ncVar
    {
        public enum VarLink { None, X, Y, Z, Xwork, Ywork, Zwork }

        public string Name;
        public object Value;
        public VarLink Link;

        public ncVar(string name, object value, bool system, VarLink link)
        {
            Name = name;
            Value = value;
            Link = link;
        }

        public ncVar Clone()
        {
            // The Value reference is copied, not the object it points to.
            return (ncVar)MemberwiseClone();
        }
    }

    public class ncOffsetTable
    {
        public string Name;
        /// <summary>
        /// Position offsets; ABC holds angle offsets, of which the editor shows only X and Y.
        /// </summary>
        public ncCoord XYZ = new ncCoord();
        public ncCoord ABC = new ncCoord();
        public bool Active;

        public ncOffsetTable(string name)
        {
            Name = name;
        }

        public ncOffsetTable Clone()
        {
            ncOffsetTable table = (ncOffsetTable)MemberwiseClone();
            table.XYZ = XYZ.Clone();
            table.ABC = ABC.Clone();
            return table;
        }
    }

    public class ncMachineDef
    {
        // Nested: a subprogram sees only its own blocks; Shared: it sees its caller's.
        public enum SubPgmManagment { Nested, Shared }

        /// <summary>
        /// Together with CoordDef, this decides which rotary rows the editors show.
        /// </summary>
        public ncMove.KinMode Mode = ncMove.KinMode.Standard;
        public ncMove.KinDefinition CoordDef = ncMove.KinDefinition.Angles;
        public double DefaultRapidSpeed = 10000;
        public double DefaultFeedRate = 1000;
        public ncMove.WorkingPlane DefaultWorkPlane = ncMove.WorkingPlane.XY;
        public bool XYZRelative;
        public bool ABCRelative;
        public ncMove.ArcType IJKType = ncMove.ArcType.Relative;
        public bool IJKModeAutoDetect;
        public bool CircularMoveCorrection;
        public ncCoord HomePosXYZ = new ncCoord();
        public ncCoord HomePosABC = new ncCoord();
        /// <summary>
        /// All conversion factors start at 1.
        /// </summary>
        public double ConversionFactorX = 1, ConversionFactorY = 1, ConversionFactorZ = 1;
        public double ConversionFactorI = 1, ConversionFactorJ = 1, ConversionFactorK = 1;
        public double ConversionFactorA = 1, ConversionFactorB = 1, ConversionFactorC = 1;
        public double ConversionFactorF = 1, ConversionFactorS = 1, ConversionFactorR = 1, ConversionFactorAngle = 1;
        public List<ncOffsetTable> OffsetTables = new List<ncOffsetTable>();
        /// <summary>
        /// Active from the start with an empty name.
        /// </summary>
        public ncOffsetTable ReferenceShift = new ncOffsetTable(string.Empty) { Active = true };
        public ncPartPos PartPositioning = new ncPartPos();
        public ncStock DefaultStock = new ncStock();
        public double DepthCut;
        public double BevelAngleAOffset;
        public double BevelAngleBOffset;
        public SubPgmManagment SubManagment = SubPgmManagment.Nested;
        public List<ncVar> Vars = new List<ncVar>();

        // Table 0 is the one the program writes; G54 to G59 select tables 1 to 6.
        public ncMachineDef()
        {
            // Table 0 gets its name from the string table; the loop then adds G54 to G59 as tables
            // 1 to 6, seven tables in all.
            OffsetTables.Add(new ncOffsetTable(App.Strings.StringTable.Text12()));
            for (int i = 54; i <= 59; i++)
            {
                OffsetTables.Add(new ncOffsetTable("G" + i));
            }
            // G54, table 1, is the active one at start.
            OffsetTables[1].Active = true;
        }

        public ncMachineDef Clone()
        {
            // Value fields come across with the copy; each reference field below then gets a copy
            // of its own.
            ncMachineDef def = (ncMachineDef)MemberwiseClone();
            def.HomePosXYZ = HomePosXYZ.Clone();
            def.HomePosABC = HomePosABC.Clone();
            def.OffsetTables = OffsetTables.Select(t => t.Clone()).ToList();
            def.ReferenceShift = ReferenceShift.Clone();
            def.PartPositioning = PartPositioning.Clone();
            def.DefaultStock = DefaultStock.Clone();
            def.Vars = Vars.Select(v => v.Clone()).ToList();
            return def;
        }
    }

    /// <summary>
    /// The default is a block from (0, 0, -20) to (100, 100, 0).
    /// </summary>
    public class ncStock
    {
        public enum StockType { None, Block, CylinderX, CylinderY, CylinderZ }

        public StockType Type = StockType.Block;
        public ncCoord Min = new ncCoord(0, 0, -20);
        public ncCoord Max = new ncCoord(100, 100, 0);
        public ncCoord GridSpacing = new ncCoord(10, 10, 0);

        public ncStock Clone()
        {
            ncStock stock = (ncStock)MemberwiseClone();
            stock.Min = Min.Clone();
            stock.Max = Max.Clone();
            stock.GridSpacing = GridSpacing.Clone();
            return stock;
        }
    }

    public class ncPartPos
    {
        public enum CenteringType { None, Min, Max, Center }

        public ncCoord Translation = new ncCoord();
        public ncCoord Rotation = new ncCoord();
        /// <summary>
        /// Scale starts at 1 on each axis, so a new position leaves a mesh at its own size.
        /// </summary>
        public ncCoord Scale = new ncCoord(1, 1, 1);
        public CenteringType CenteringTypeX, CenteringTypeY, CenteringTypeZ;

        public ncPartPos Clone()
        {
            ncPartPos pos = (ncPartPos)MemberwiseClone();
            pos.Translation = Translation.Clone();
            pos.Rotation = Rotation.Clone();
            pos.Scale = Scale.Clone();
            return pos;
        }
    }

    public class ncPart
    {
        // Numbered as ToolpathScene.SceneObject.RenderStyle, which it is cast to.
        public enum RenderStyle { Default, Outline, Filled, Transparent }

        /// <summary>
        /// Empty means no mesh is loaded for this part.
        /// </summary>
        public string StlFileName = string.Empty;
        public Color Color = Color.LightGray;
        public RenderStyle Style;
        public ncPartPos Position = new ncPartPos();
    }

    public class ncKinElement
    {
        public enum ElementType { Fixed, Table, Head }

        public ElementType Type;
        public bool IsTool;
        public ncPart Part = new ncPart();

        public ncKinElement(string stlFileName, Color color, ElementType type, ncPart.RenderStyle style, bool isTool, bool selected, ncPartPos position)
        {
            Type = type;
            IsTool = isTool;
            Part.StlFileName = stlFileName;
            Part.Color = color;
            Part.Style = style;
            // The position object is stored as given, not copied, so the caller and this element
            // share it.
            Part.Position = position;
        }
    }

    public class ncProfile
    {
        public enum ProfileType { MoveTo, LineTo, ArcCWTo, ArcCCWTo }

        public ProfileType Type;
        public ncCoord2d P;
        public ncCoord2d C;

        public ncProfile(ProfileType type, ncCoord2d p, ncCoord2d c)
        {
            Type = type;
            P = p;
            C = c;
        }
    }

    public class ncLexerEntry
    {
        public Color Color;
        public string CmdName;
        public string Pattern;
        public bool KeepIfFound;
        /// <summary>
        /// Starts empty; a lexer entry gives tokens only through the links added here.
        /// </summary>
        public List<ncLexerLink> Links = new List<ncLexerLink>();

        public ncLexerEntry(Color color, string cmdName, string pattern, bool keepIfFound)
        {
            Color = color;
            CmdName = cmdName;
            Pattern = pattern;
            KeepIfFound = keepIfFound;
        }
    }

    public class ncMesh
    {
        public Color Color;
        public List<ncTriangle> Triangles = new List<ncTriangle>();
        public bool ComputeEdges;
    }

    public class ncTriangle
    {
        public ncCoord V0 = new ncCoord();
        public ncCoord V1 = new ncCoord();
        public ncCoord V2 = new ncCoord();
    }
}
