/*
 * Turns G-code text into moves through the parser and move builder, then checks their ends, types,
 * lengths and line numbers. The programs cover drilling cycles, subprograms, lexer entries,
 * expressions, conditions and loops, and rotation, scaling, offsets and home moves. Run is the
 * shared entry point, also used by the geometry tests. It falls back to a plain machine definition
 * and the default lexer, and discards the stock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using BeldeNia;
using MeshGeneration;
using Xunit;

// PathProcessor keeps its machine state in a static field: runs must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RallanexAddon.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// BuildMoves may set the stock through ref. Run drops it, while the subprogram test builds
        /// its own run so it can read the stock.
        /// </summary>
        internal static List<ncMove> Run(string program, ncMachineDef def = null, List<ncLexerEntry> lexer = null)
        {
            PathProcessor.MoveBuilder builder = new PathProcessor.MoveBuilder();
            builder.Blocks = ProgramParser.Parse(program, lexer ?? ProgramParser.DefaultLexer());
            ncStock stock = null;
            return PathProcessor.BuildMoves(builder, def ?? new ncMachineDef(), ref stock);
        }

        private static void End(ncMove move, double x, double y, double z)
        {
            Assert.Equal(x, move.P.X, 6);
            Assert.Equal(y, move.P.Y, 6);
            Assert.Equal(z, move.P.Z, 6);
        }

        [Fact]
        public void ProgramRunsIntoMoves()
        {
            List<ncMove> moves = Run(string.Join("\n",
                "G0 X0 Y0 Z10",
                "G1 Z0 F500",
                "G2 X20 Y0 I10 J0",
                "G81 X30 Y0 Z-5 R2",
                "X40",
                "G80",
                "#1 = 7",
                "M98 P100 L2",
                "G0 X#1",
                "M30",
                "O100",
                "G91 G1 Y5",
                "G90",
                "M99"));
            // Fourteen moves: the rapid, the feed down, the arc, two holes of four moves each, one
            // move per subprogram pass, and the last rapid.
            Assert.Equal(14, moves.Count);
            End(moves[0], 0, 0, 10);
            Assert.Equal(ncMove.MoveType.Rapid, moves[0].Type);
            Assert.Equal(10, moves[1].Length, 6);
            Assert.Equal(ncMove.MoveType.CircularCW, moves[2].Type);
            End(moves[2], 20, 0, 0);
            Assert.Equal(10, moves[2].C.X, 6);
            Assert.Equal(10, moves[2].R, 6);
            // A half circle of radius 10 about X 10, so its length is 10π.
            Assert.Equal(10 * Math.PI, moves[2].Length, 6);
            // Each hole: a rapid over it, a rapid down to R, a feed to Z, a rapid back up.
            End(moves[3], 30, 0, 0);
            End(moves[4], 30, 0, 2);
            End(moves[5], 30, 0, -5);
            Assert.Equal(ncMove.MoveType.Linear, moves[5].Type);
            End(moves[6], 30, 0, 0);
            // The first hole's lengths: 10 across from X 20, 2 from Z 0 up to R 2, 7 down to Z -5,
            // and 5 back up to Z 0.
            Assert.Equal(new[] { 10.0, 2, 7, 5 }, moves.Skip(3).Take(4).Select(m => Math.Round(m.Length, 6)));
            End(moves[7], 40, 0, 0);
            End(moves[10], 40, 0, 0);
            Assert.Equal(5, moves[11].Length, 6);
            // Each pass of O100 moves Y by 5 in G91, so the two passes reach Y 5 and then Y 10.
            End(moves[11], 40, 5, 0);
            End(moves[12], 40, 10, 0);
            End(moves[13], 7, 10, 0);
            // The #1 = 7 set earlier is read when G0 X#1 runs, giving a length of 40 − 7 = 33.
            Assert.Equal(33, moves[13].Length, 6);
        }

        [Fact]
        public void DrillingCycleConvertsOnceAndTakesTheModeOfEachRun()
        {
            // Z words count double; the second call drills in G99's repeat mode.
            List<ncMove> moves = Run("G0 X0 Y0 Z10\nM98 P100\nG99\nM98 P100\nM30\nO100\nG81 X5 Y0 Z-5 R2\nG80\nM99", new ncMachineDef { ConversionFactorZ = 2 });
            // Every Z is doubled: 10 becomes 20, R 2 becomes 4, Z -5 becomes -10. The first call
            // retracts to the start level of 20; after G99 the second call retracts only to R,
            // which is 4.
            Assert.Equal(new[] { 20.0, 20, 4, -10, 20, 20, 4, -10, 4 }, moves.Select(m => m.P.Z));
        }

        [Fact]
        public void SubprogramsShareTheStockAndEndTheProgram()
        {
            foreach (string call in new[] { "M98 P100", "NAMEDSUBPROGRAM 100" })
            {
                PathProcessor.MoveBuilder builder = new PathProcessor.MoveBuilder();
                builder.Blocks = ProgramParser.Parse(call + "\nG1 X50 F100\nM30\nO100\nWORKAREAMIN X-5 Y-5 Z-5\nG1 X10 F100\nM30\nM99", ProgramParser.DefaultLexer());
                ncStock stock = null;
                // The M30 inside the subprogram ends the whole run, so the G1 X50 after the call
                // never runs. WORKAREAMIN sets the shared stock's Min.
                Assert.Equal(10, PathProcessor.BuildMoves(builder, new ncMachineDef(), ref stock).Single().P.X);
                Assert.Equal(-5, stock.Min.Z);
            }
        }

        [Fact]
        public void EntryCutsItsTextUnlessKeptAndExtractsItsGroup()
        {
            ncLexerEntry comment = new ncLexerEntry(Color.Green, "C", @"\(X\d+\)", false);
            comment.Links.Add(new ncLexerLink(@"X(\d+)", ncLexerLink.CmdType.Comment, true, 1));
            ncLexerEntry word = new ncLexerEntry(Color.Black, "X", @"X\d+", true);
            word.Links.Add(new ncLexerLink(@"X(\d+)", ncLexerLink.CmdType.X, true, 1));
            ncLexerEntry again = new ncLexerEntry(Color.Black, "Y", @"X(\d+)", false);
            again.Links.Add(new ncLexerLink(@"X(\d+)", ncLexerLink.CmdType.Y, true, 0));

            List<ProgramParser.Token> tokens = ProgramParser.Lex("X5 (X99)", new List<ncLexerEntry> { comment, word, again });

            // The comment entry cuts "(X99)", so word only sees "X5". Because word keeps its text,
            // again also finds "X5", and its group 0 yields the whole match. The results list the
            // comment last, after the two tokens taken from "X5", which comes first in the text.
            Assert.Equal(new[] { "X:5", "Y:X5", "Comment:99" }, tokens.Select(t => t.Cmd + ":" + t.Text));
        }

        [Fact]
        public void ExpressionIsResolvedWhenItsBlockRuns()
        {
            List<ncMove> moves = Run("#1 = 2\nG1 X[#1 * 3] F100\n#1 = 5\nG1 X#1\nG1 Y[#9 + ]");
            // #1 is read when each block runs: 2 × 3 = 6, then 5 after the reassignment.
            Assert.Equal(6, moves[0].P.X, 9);
            Assert.Equal(5, moves[1].P.X, 9);
            // A malformed expression leaves the old value.
            Assert.Equal(0, moves[2].P.Y, 9);
        }

        [Fact]
        public void ConditionTakesOneBranchAndLoopsEnd()
        {
            string program = string.Join("\n",
                "#1 = 3",
                "IF [#1 GT 2]",
                "G1 X1 F100",
                "ELSE",
                "G1 X2",
                "ENDIF",
                "IF [#1 EQ 2] G1 Y7",
                "WHILE [#1 LT 6] DO1",
                "#1 = #1 + 1",
                "G1 Z#1",
                "END1",
                "N50 #2 = 0",
                "N60 #2 = #2 + 1",
                "IF [#2 LT 4] GOTO 60",
                "G1 Y#2");
            List<ncMove> moves = Run(program);
            // #1 = 3 takes the IF branch (X1) and skips the one-line IF. The WHILE loop writes 4,
            // 5 and 6 into Z, then the GOTO loop counts #2 up to 4 for Y.
            Assert.Equal(new[] { "1,0,0", "1,0,4", "1,0,5", "1,0,6", "1,4,6" }, moves.Select(m => m.P.X + "," + m.P.Y + "," + m.P.Z));
        }

        [Fact]
        public void EndlessJumpIsBoundedByMaxLoops()
        {
            List<ncMove> moves = Run("#1 = 0\nN10 #1 = #1 + 1\nGOTO 10\nG1 X#1 F100");
            // The backward jump is expected to stop after 999999 repeats, leaving #1 at one more
            // than that when the last line runs.
            Assert.Equal(999999 + 1, moves.Single().P.X, 9);
        }

        [Fact]
        public void EvaluatorKeepsPrecedenceComparesAndCallsFunctions()
        {
            // SIN[30] = 0.5 and ATAN[1] = 45 below show that π/180 makes angles work in degrees. 1
            // EQ 1.0000001 is true because the difference, 1E-07, is within the 1E-06 tolerance.
            Evaluator evaluator = new Evaluator(Math.PI / 180, 1E-06);
            // 1 + 6 − 8 = −1: multiplication and power bind before addition and subtraction.
            Assert.Equal(-1, evaluator.Evaluate("1 + 2 * 3 - 2 ^ 3"));
            // −2^2 is −4, so the power binds tighter than the leading minus.
            Assert.Equal(-4, evaluator.Evaluate("-2^2"));
            Assert.Equal(9, evaluator.Evaluate("[1 + 2] * (1 + 2)"));
            Assert.Equal(1500, evaluator.Evaluate("1.5E3"));
            Assert.Equal(1, evaluator.Evaluate("1 EQ 1.0000001"));
            Assert.Equal(0, evaluator.Evaluate("1 <> 1.0000001"));
            Assert.Equal(1, evaluator.Evaluate("2 >= 2 AND NOT 3 < 2 OR 0"));
            Assert.Equal(0.5, evaluator.Evaluate("SIN[30]"), 12);
            Assert.Equal(45, evaluator.Evaluate("ATAN[1]"), 12);
            // ROUND takes halves away from zero, so 2.5 gives 3 and −2.5 gives −3.
            Assert.Equal(new double[] { 3, -3, 2, -2, 3 }, new[] { "ROUND[2.5]", "ROUND[-2.5]", "FIX[2.7]", "FUP[-2.7]", "SQRT[ABS[-9]]" }.Select(evaluator.Evaluate));
            Assert.ThrowsAny<Exception>(() => evaluator.Evaluate("2 *"));
            Assert.ThrowsAny<Exception>(() => evaluator.Evaluate("(2"));
            // A bare variable reference makes Evaluate throw.
            Assert.ThrowsAny<Exception>(() => evaluator.Evaluate("#1"));
        }

        [Fact]
        public void RotatedArcKeepsItsCentreInEveryPlane()
        {
            foreach (string plane in new[] { "G17 G68 X0 Y0 R90\nG1 X10 F100\nG2 X-10 I-10 J0", "G18 G68 X0 Z0 R90\nG1 X10 F100\nG2 X-10 I-10 K0", "G19 G68 Y0 Z0 R90\nG1 Y10 F100\nG2 Y-10 J-10 K0" })
            {
                ncMove arc = Run(plane).Last();
                Assert.Equal(ncMove.MoveType.CircularCW, arc.Type);
                Assert.Equal(0, Math.Abs(arc.C.X) + Math.Abs(arc.C.Y) + Math.Abs(arc.C.Z), 9);
                // Each program cuts a half circle of radius 10 about the origin. After the
                // 90-degree rotation the centre still sits at the origin, and the length is 10π.
                Assert.Equal(10 * Math.PI, arc.Length, 9);
            }
        }

        [Fact]
        public void RotationScaleOffsetAndHomeMovesEndWhereTheyShould()
        {
            List<ncMove> moves = Run(string.Join("\n",
                "G90 G68 X0 Y0 R90",
                "G1 X10 Y0 F100",
                "G69 G51 X0 Y0 I2 J2",
                "G1 X10 Y5",
                "G50 G52 X100",
                "G1 X0 Y0",
                "G53 G0 X30 Y40",
                "G30"));
            Assert.Equal(new[] { 2, 4, 6, 7, 8 }, moves.Select(m => m.Line));
            // X 10 rotated 90 degrees about the origin lands at (0, 10).
            End(moves[0], 0, 10, 0);
            // G51 with I2 J2 scales by 2 about the origin: (10, 5) becomes (20, 10).
            End(moves[1], 20, 10, 0);
            // G52 X100 shifts the origin, so X 0 ends at X 100.
            End(moves[2], 100, 0, 0);
            End(moves[3], 30, 40, 0);
            End(moves[4], 0, 0, 0);
            // G30 goes home to the origin, and from (30, 40) that is a length of 50.
            Assert.Equal(50, moves[4].Length, 9);

            // Home is in program units and degrees, as at the start; relative angles add to the
            // last end, which already holds the G52 offset of 5 degrees.
            ncMachineDef def = new ncMachineDef { ConversionFactorX = 2, HomePosXYZ = new ncCoord(10, 0, 0), HomePosABC = new ncCoord(0, 0, 90) };
            moves = Run("G52 C5\nG0 C0\nG91 C10\nC10\nG90 G30\nG0 C45\nG28.1\nG0 C0\nG30", def);
            // C angles are stored in A.Z in radians, converted here to degrees. They read 0 + 5,
            // then +10, +10, home at 90, then 45 + 5. G28.1 adds no move, and the later G30
            // returns to 50, the C held when G28.1 ran.
            Assert.Equal(new[] { 5.0, 15, 25, 90, 50, 5, 50 }, moves.Select(m => Math.Round(m.A.Z * 180 / Math.PI, 9)));
            // Home X of 10 is in program units, so the factor of 2 turns it into 20 for every
            // move.
            Assert.All(moves, m => Assert.Equal(20, m.P.X, 9));
        }
    }
}
