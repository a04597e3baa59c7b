using System;
using System.Collections.Generic;
using System.Linq;
using BeldeNia;
using MeshGeneration;
using Xunit;

namespace RallanexAddon.Tests
{
    public class ProgramTests
    {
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
            Assert.Equal(14, moves.Count);
            End(moves[0], 0, 0, 10);
            Assert.Equal(ncMove.MoveType.Rapid, moves[0].Type);
            Assert.Equal(10, moves[1].Length, 6);
            Assert.Equal(ncMove.MoveType.CircularCW, moves[2].Type);
            End(moves[2], 20, 0, 0);
            Assert.Equal(10, moves[2].C.X, 6);
            Assert.Equal(10, moves[2].R, 6);
            Assert.Equal(10 * Math.PI, moves[2].Length, 6);
            // Each hole: a rapid over it, a rapid down to R, a feed to Z, a rapid back up.
            End(moves[3], 30, 0, 0);
            End(moves[4], 30, 0, 2);
            End(moves[5], 30, 0, -5);
            Assert.Equal(ncMove.MoveType.Linear, moves[5].Type);
            End(moves[6], 30, 0, 0);
            Assert.Equal(new[] { 10.0, 2, 7, 5 }, moves.Skip(3).Take(4).Select(m => Math.Round(m.Length, 6)));
            End(moves[7], 40, 0, 0);
            End(moves[10], 40, 0, 0);
            Assert.Equal(5, moves[11].Length, 6);
            End(moves[11], 40, 5, 0);
            End(moves[12], 40, 10, 0);
            End(moves[13], 7, 10, 0);
            Assert.Equal(33, moves[13].Length, 6);
        }
    }
}
