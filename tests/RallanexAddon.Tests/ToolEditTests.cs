/*
 * Runs each tool type through ToolEdit and back, then through the main window's grid. Each case
 * gives h, l, d, rr, rz, alpha and beta, from which the ncTool constructor must infer the listed
 * type. The converted tool must keep that type, its first nine parameters to nine decimals, and
 * the parametric holder. The test then sets the type on the window's first tool and compares the
 * geometry rows shown with the expected list.
 */
using System.Drawing;
using System.Linq;
using BeldeNia;
using Xunit;
using static ZalbeNor.CustomAttributes;

namespace RallanexAddon.Tests
{
    public class ToolEditTests
    {
        /// <summary>
        /// The expected rows are written in sorted order because Rows sorts and the final filter
        /// keeps that order. For example, TAPPER_BALL with rz 2 shows Beta, H, L and RZ, but no D.
        /// </summary>
        [Theory]
        [InlineData(ncTool.ToolType.CYLINDRICAL, 30, 30, 10, 5, 0, 0, 0, "D L")]
        [InlineData(ncTool.ToolType.BALL, 30, 30, 10, 0, 5, 0, 0, "D L")]
        [InlineData(ncTool.ToolType.BULL, 30, 30, 10, 3, 2, 0, 0, "D L RZ")]
        [InlineData(ncTool.ToolType.TAPPER, 20, 30, 10, 5, 0, 0, 10, "Beta D H L")]
        [InlineData(ncTool.ToolType.TAPPER_BALL, 20, 30, 4, 0, 2, 0, 10, "Beta H L RZ")]
        [InlineData(ncTool.ToolType.DRILL, 30, 30, 10, 5, 5, 45, 0, "Alpha D L")]
        public void ToolEditKeepsTypeGeometryAndHolder(ncTool.ToolType type, double h, double l, double d, double rr, double rz, double alpha, double beta, string rows)
        {
            ncHolder holder = new ncHolder(Color.Gray, 20, 30, 40, 45, 10, 5, 15);
            ncTool tool = new ncTool("T", 3, Color.Gold, 50, 5, h, l, d, rr, rz, alpha, beta, 8, 60, holder);
            Assert.Equal(type, tool.Type);

            ncTool back = new ToolEdit(tool).ncToolConvert();

            Assert.Equal(type, back.Type);
            Assert.Equal(new ToolEdit(back).Type, type);
            for (int i = 0; i < 9; i++)
            {
                Assert.Equal(tool.Parameters[i], back.Parameters[i], 9);
            }
            Assert.Equal(new double[] { 20, 30, 40, 45, 10, 5, 15 }, back.Holder.Parameters);
            Assert.Equal(ncHolder.HolderType.PARAMETRIC, back.Holder.Type);

            // The window's tool, a cylinder, takes the type and shows that type's rows.
            using (MainForm form = MainFormTests.Open("G1 X10 F100"))
            {
                MainFormTests.Edit(form, "TOOL 1", "Type", type);
                Assert.Equal(type, form.Tools[0].Type);
                string[] geometry = { "H", "L", "D", "RR", "RZ", "Alpha", "Beta" };
                Assert.Equal(rows.Split(' '), PropertyGridTests.Rows(form.Grid.SelectedObject).Where(geometry.Contains));
            }
        }
    }
}
