/*
 * Drives the main form the way a user would. Open shows the form, sets the program text and
 * simulates; Edit selects a section, sets a property of the grid's object through its type
 * descriptor, then calls the change handler so the program is simulated again. The tests then read
 * moves, totals, the move list and scene objects back from the form, and each form is disposed
 * through using.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BeldeNia;
using MeshGeneration;
using Xunit;

namespace RallanexAddon.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// The example file is found by climbing five folders up from the test output folder, so it
        /// depends on where the examples folder sits relative to the build output.
        /// </summary>
        private static readonly string Example = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "examples", "pocket.nc"));

        internal static MainForm Open(string program)
        {
            MainForm form = new MainForm();
            form.Show();
            form.ProgramText.Text = program;
            form.Simulate();
            return form;
        }

        // Types a value into a row of a section, as the grid does.
        internal static void Edit(MainForm form, string section, string row, object value)
        {
            form.Sections.SelectedIndex = form.Sections.Items.IndexOf(section);
            // SelectedObject is read only after the section changes, which relies on the selection
            // to load that section's object into the grid.
            object edit = form.Grid.SelectedObject;
            TypeDescriptor.GetProperties(edit)[row].SetValue(edit, value);
            // Setting the value through TypeDescriptor is not a grid UI edit, so the handler is
            // called by hand to apply it.
            form.OnValueChanged(form.Grid, null);
        }

        [Fact]
        public void ExampleSimulatesToItsTotals()
        {
            using (MainForm form = Open(Example))
            {
                Assert.Equal(18, form.Moves.Count);
                Assert.Equal("18 moves, length 396.319, time 0.556", form.Totals.Text);
                Assert.Equal(18, form.MoveList.Items.Count);
            }
        }

        [Fact]
        public void EditsReachTheRun()
        {
            using (MainForm form = Open("T1 G0 X10 Y5\nG42 G1 X20 F100\nX30\nG40 G0 Z5"))
            {
                // A factor of 2 doubles every X: 10, 20 and 30 become 20, 40 and 60.
                Edit(form, "CONVERSIONS", "X", 2.0);
                Assert.Equal(new[] { 20.0, 40, 60, 60 }, form.Moves.Select(m => m.P.X));

                Edit(form, "OFFSETS", "Xref", 5.0);
                // Xref 5 then shifts every X by 5.
                Assert.Equal(new[] { 25.0, 45, 65, 65 }, form.Moves.Select(m => m.P.X));

                // A second link on the feed's entry makes its lines relative.
                int feed = form.Lexer.FindIndex(e => e.CmdName == "Feed") + 1;
                Edit(form, "ENTRY " + feed + " Feed", "LinkNb", 2);
                Edit(form, "    LINK " + feed + ".2", "Cmd", ncLexerLink.CmdType.XyzRelative);
                Edit(form, "    LINK " + feed + ".2", "Pattern", "F");
                // With relative lines, each X adds to the previous end: 25 + 2·20 = 65, then 65 +
                // 2·30 = 125.
                Assert.Equal(new[] { 25.0, 65, 125, 125 }, form.Moves.Select(m => m.P.X));
                // Setting LinkNb back to 1 drops the relative link before the later edits.
                Edit(form, "ENTRY " + feed + " Feed", "LinkNb", 1);

                Edit(form, "TOOL 1", "RadiusCompensation", 4.0);
                // Only the two moves between G42 and G40 carry the offset of 4.
                Assert.Equal(new[] { 0.0, 4, 4, 0 }, form.Moves.Select(m => m.RadiusOffset));

                Edit(form, "STOCK", "Type", ncStock.StockType.None);
                Assert.Equal(0, form.Scene.Objects.OfType<ToolpathScene.StockObject>().Single().EdgeIndexCount);

                Edit(form, "ENTRY " + (form.Lexer.FindIndex(e => e.CmdName == "X") + 1) + " X", "Pattern", @"U\s*([-+]?\d+)");
                // With X no longer read, the line "X30" says nothing and no move goes along X.
                Assert.Equal(3, form.Moves.Count);
                Assert.All(form.Moves, m => Assert.Equal(0, m.P.X, 9));
            }
        }

        [Fact]
        public void HeadModeAndElementFileReachTheScene()
        {
            string stl = Path.GetTempFileName();
            File.WriteAllLines(stl, new[] { "solid t", "facet normal 0 0 1", "outer loop", "vertex 0 0 0", "vertex 10 0 0", "vertex 0 10 0", "endloop", "endfacet", "endsolid t" });
            using (MainForm form = Open("T1\nG1 A90 F100"))
            {
                form.Tools[0].HeightComp = 100;
                Edit(form, "MAIN", "Mode", ncMove.KinMode.FourAxisHead);
                // About 50π: the quarter circle swung by a tip 100 below the pivot, cut into
                // straight pieces.
                Assert.Equal(157.08, form.Moves.Last().Length, 2);

                Edit(form, "ELEMENT 1", "StlFileName", stl);
                // The file holds one triangle, so the mesh has three face vertices.
                Assert.Equal(3, form.Scene.Objects.OfType<ToolpathScene.MeshObject>().Single().FaceVertexCount);
            }
        }

        [Fact]
        public void CancelStopsARun()
        {
            string program = string.Join("\n", Enumerable.Range(1, 300).Select(i => "G1 X" + i + " F100"));
            using (MainForm form = Open(program))
            {
                Assert.Equal(300, form.Moves.Count);
                // The queued click can only run while the second Simulate is processing messages.
                // The test expects it to stop that run somewhere between 1 and 299 moves.
                form.BeginInvoke((Action)(() => form.CancelRunButton.PerformClick()));
                form.Simulate();
                Assert.InRange(form.Moves.Count, 1, 299);
            }
        }
    }
}
