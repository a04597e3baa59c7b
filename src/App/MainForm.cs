/*
 * Holds one machine definition, kinematics, tool list and lexer in fields, and turns them into a
 * list of editor sections, each pairing a factory that builds a fresh editor object from the
 * current state with an action that writes an edited object back. Picking a section shows its new
 * object in the property grid. A changed value is written back, the sections are rebuilt because
 * element, tool, entry and link counts can change, and the program is simulated again. Simulate
 * colours and parses the text with the same lexer and runs the path stages in a fixed order. Only
 * when every stage finishes does it store Moves and Stock, which the move list and the scene are
 * then drawn from.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using BeldeNia;
using MeshGeneration;
using OpenTK;
using ZalbeNor;

namespace RallanexAddon
{
    /// <summary>
    /// The main window: one machine in memory (nothing is saved), its editor sections beside a
    /// property grid, the program's text, the simulated moves and the scene.
    /// </summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// Edited in place by every section from MAIN to STOCK, and read by BuildMoves and the
        /// offset editors.
        /// </summary>
        internal ncMachineDef Machine = new ncMachineDef();
        /// <summary>
        /// Replaced as a whole by the KINEMATICS section, while ELEMENT sections replace single
        /// entries of its Elements list.
        /// </summary>
        internal ncKin Kin = new ncKin();
        internal List<ncTool> Tools = new List<ncTool>();
        /// <summary>
        /// The same list colours the text and parses it, so an edited entry changes both at the
        /// next run.
        /// </summary>
        internal List<ncLexerEntry> Lexer = ProgramParser.DefaultLexer();
        /// <summary>
        /// Empty means no part mesh is added to the scene.
        /// </summary>
        internal string PartFile = string.Empty;
        internal List<ncMove> Moves = new List<ncMove>();
        /// <summary>
        /// Null until a run completes, since it comes back through the ref argument of BuildMoves.
        /// </summary>
        internal ncStock Stock;

        internal readonly ListBox Sections = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        internal readonly PropertyGrid Grid = new PropertyGrid { Dock = DockStyle.Fill };
        internal readonly RichTextBox ProgramText = new RichTextBox { Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 10), WordWrap = false };
        internal readonly Button SimulateButton = new Button { Text = "Simulate", Dock = DockStyle.Left };
        internal readonly Button CancelRunButton = new Button { Text = "Cancel", Dock = DockStyle.Left };
        internal readonly ProgressBar Progress = new ProgressBar { Dock = DockStyle.Fill };
        internal readonly ListView MoveList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
        internal readonly Label Totals = new Label { Dock = DockStyle.Bottom, Height = 24 };
        internal readonly SceneView Scene = new SceneView { Dock = DockStyle.Fill };

        /// <summary>
        /// Item i of the Sections list box names entry i here; ShowSection and OnValueChanged index
        /// this list with the box's SelectedIndex.
        /// </summary>
        private List<(string Name, Func<object> Make, Action<object> Apply)> sections;
        /// <summary>
        /// Set by the Cancel button and copied into the progress event at each report, so a click
        /// only stops a run at the next report.
        /// </summary>
        private bool cancel;

        internal MainForm()
        {
            Text = "RallanexAddon";
            Size = new Size(1280, 800);
            // One fixed element with an empty STL name, so an ELEMENT 1 section exists while
            // BuildScene adds no mesh for it.
            Kin.Elements.Add(new ncKinElement(string.Empty, Color.SteelBlue, ncKinElement.ElementType.Fixed, ncPart.RenderStyle.Default, false, false, new ncPartPos()));
            // Starts with one tool, so a TOOL section exists and the scene's tool lookup has an
            // entry.
            Tools.Add(new ncTool("T1", 1, Color.Gold, 0, 5, 40, 40, 10, 5, 0, 0, 0, 10, 60, null));
            // Same order as the nine values ShowMoves writes per row.
            foreach (string column in new[] { "Line", "Type", "X", "Y", "Z", "F", "Radius offset", "Length", "Time" })
            {
                MoveList.Columns.Add(column, 64);
            }

            SplitContainer left = new SplitContainer { Dock = DockStyle.Left, Width = 320, Orientation = Orientation.Horizontal, SplitterDistance = 220 };
            left.Panel1.Controls.Add(Sections);
            left.Panel2.Controls.Add(Grid);
            Panel buttons = new Panel { Dock = DockStyle.Top, Height = 28 };
            // Docking lays out the last control in the collection first, so Simulate takes the far
            // left, Cancel sits beside it and the Fill progress bar, listed first, takes what is
            // left.
            buttons.Controls.AddRange(new Control[] { Progress, CancelRunButton, SimulateButton });
            SplitContainer right = new SplitContainer { Dock = DockStyle.Right, Width = 420, Orientation = Orientation.Horizontal, SplitterDistance = 300 };
            right.Panel1.Controls.Add(ProgramText);
            right.Panel2.Controls.AddRange(new Control[] { MoveList, Totals, buttons });
            // The Fill scene is listed first so it is docked last and takes the room between the
            // two side splitters.
            Controls.AddRange(new Control[] { Scene, right, left });

            Sections.SelectedIndexChanged += (sender, e) => ShowSection();
            Grid.PropertyValueChanged += OnValueChanged;
            SimulateButton.Click += (sender, e) => Simulate();
            CancelRunButton.Click += (sender, e) => cancel = true;
            // The list starts with no selection, so FillSections picks index 0, and the selection
            // change shows the MAIN editor.
            FillSections();
        }

        /// <summary>
        /// Every editor object is made anew from the machine, with its updater applied.
        /// </summary>
        private void FillSections()
        {
            // Most apply actions convert the edited object back into Machine; KINEMATICS instead
            // builds a new Kin that takes over the current element list.
            sections = new List<(string, Func<object>, Action<object>)>
            {
                ("MAIN", () => new CustomAttributes.MainEdit(Machine), o => ((CustomAttributes.MainEdit)o).ncMachineDefConvert(Machine)),
                ("HOME", () => Rot(new CustomAttributes.HomeEdit(Machine)), o => ((CustomAttributes.HomeEdit)o).ncMachineDefConvert(Machine)),
                ("CONVERSIONS", () => Rot(new CustomAttributes.ConversionsEdit(Machine)), o => ((CustomAttributes.ConversionsEdit)o).ncMachineDefConvert(Machine)),
                ("OFFSETS", MakeOffsets, ApplyOffsets),
                ("PART", () => new CustomAttributes.PartEdit(Machine), o => ((CustomAttributes.PartEdit)o).ncMachineDefConvert(Machine)),
                ("STOCK", () => Updated(new CustomAttributes.StockEdit(Machine), CustomAttributes.StockEditUpdateAttributes), o => ((CustomAttributes.StockEdit)o).ncMachineDefConvert(Machine)),
                ("KINEMATICS", () => new CustomAttributes.KinEdit(Kin), o => Kin = ((CustomAttributes.KinEdit)o).ncKinConvert(Kin.Elements))
            };
            for (int i = 0; i < Kin.Elements.Count; i++)
            {
                // A for loop has one shared variable, so without this copy every lambda would read
                // the final i, one past the last element.
                int element = i;
                sections.Add(("ELEMENT " + (i + 1), () => new CustomAttributes.ElementEdit(Kin.Elements[element]), o => Kin.Elements[element] = ((CustomAttributes.ElementEdit)o).ncKinElementConvert()));
            }
            for (int i = 0; i < Tools.Count; i++)
            {
                int tool = i;
                sections.Add(("TOOL " + Tools[i].Nb, () => Updated(new CustomAttributes.ToolEdit(Tools[tool]), CustomAttributes.ToolEditUpdateAttributes), o => Tools[tool] = ((CustomAttributes.ToolEdit)o).ncToolConvert()));
            }
            for (int i = 0; i < Lexer.Count; i++)
            {
                int entry = i;
                sections.Add(("ENTRY " + (i + 1) + " " + Lexer[i].CmdName, () => new CustomAttributes.EntryEdit(Lexer[entry]), o =>
                {
                    // The converted entry has no links: it keeps the first LINKS NB of the old
                    // ones, and blank ones up to that count.
                    int count = ((CustomAttributes.EntryEdit)o).LinkNb;
                    // Read before the entry is replaced, since the replacement is what loses them.
                    // Example: with 3 old links and LINKS NB 5, the 3 are kept and 2 blank links
                    // are appended; with LINKS NB 1, only the first is kept.
                    List<ncLexerLink> links = Lexer[entry].Links.Take(count).ToList();
                    Lexer[entry] = ((CustomAttributes.EntryEdit)o).ncLexerEntryConvert();
                    Lexer[entry].Links = links.Concat(Enumerable.Range(0, count - links.Count).Select(n => new ncLexerLink(string.Empty, ncLexerLink.CmdType.None, false, 0))).ToList();
                }));
                // One indented LINK section per current link; rebuilding after each change makes
                // these follow a new LINKS NB.
                for (int j = 0; j < Lexer[i].Links.Count; j++)
                {
                    int link = j;
                    sections.Add(("    LINK " + (i + 1) + "." + (j + 1), () => new CustomAttributes.LinkEdit(Lexer[entry].Links[link]), o => Lexer[entry].Links[link] = ((CustomAttributes.LinkEdit)o).ncLexerLinkConvert()));
                }
            }
            // Clearing the items drops the selection, so the index is saved first and restored
            // after, clamped into the new list: index 12 in a list now 10 long becomes 9.
            int selected = Sections.SelectedIndex;
            Sections.BeginUpdate();
            Sections.Items.Clear();
            Sections.Items.AddRange(sections.Select(s => (object)s.Name).ToArray());
            Sections.EndUpdate();
            Sections.SelectedIndex = Math.Min(Math.Max(selected, 0), Sections.Items.Count - 1);
        }

        /// <summary>
        /// Adjusts the rotary rows of an editor to the machine's kinematic mode and angle
        /// definition, and returns the same object so it can close a factory lambda.
        /// </summary>
        private object Rot(object edit)
        {
            CustomAttributes.UpdateRotAttributes(edit, Machine.Mode, Machine.CoordDef);
            return edit;
        }

        /// <summary>
        /// Lets a typed attribute updater run inside a factory that has to return object.
        /// </summary>
        private static object Updated<T>(T edit, Action<T> update)
        {
            update(edit);
            return edit;
        }

        // One row per value of each offset table: X, Y, Z, ROT1, ROT2.
        private object MakeOffsets()
        {
            // Rows are added five per table in table order; ApplyOffsets reads them back by
            // position only, so this order and count must match there.
            CustomAttributes.OffsetsEdit edit = new CustomAttributes.OffsetsEdit(Machine);
            foreach (ncOffsetTable table in Machine.OffsetTables)
            {
                edit.Add(new CustomProperty(table.Name + " X", table.XYZ.X, table.Name));
                edit.Add(new CustomProperty(table.Name + " Y", table.XYZ.Y, table.Name));
                edit.Add(new CustomProperty(table.Name + " Z", table.XYZ.Z, table.Name));
                edit.Add(new CustomProperty(table.Name + " ROT1", table.ABC.X, table.Name));
                edit.Add(new CustomProperty(table.Name + " ROT2", table.ABC.Y, table.Name));
            }
            Rot(edit);
            // Run after the rows exist, with the table names in table order.
            CustomAttributes.OffstetsEditUpdateAttributes(edit, Machine.Mode, Machine.CoordDef, Machine.OffsetTables.Select(t => t.Name).ToList());
            return edit;
        }

        private void ApplyOffsets(object o)
        {
            CustomAttributes.OffsetsEdit edit = (CustomAttributes.OffsetsEdit)o;
            // Machine-level values go back first; the per-table rows follow.
            edit.ncMachineDefConvert(Machine);
            for (int i = 0; i < Machine.OffsetTables.Count; i++)
            {
                ncOffsetTable table = Machine.OffsetTables[i];
                // Table i owns rows 5i to 5i+4, so table 2 (G55) reads rows 10 to 14. Each row
                // value is unboxed as a double.
                table.XYZ = new ncCoord((double)edit[5 * i].Value, (double)edit[5 * i + 1].Value, (double)edit[5 * i + 2].Value);
                // There is no row for the third angle, so ABC.Z keeps its old value.
                table.ABC = new ncCoord((double)edit[5 * i + 3].Value, (double)edit[5 * i + 4].Value, table.ABC.Z);
            }
        }

        private void ShowSection()
        {
            if (Sections.SelectedIndex >= 0)
            {
                // A new object each time, so the grid never shows values left over from an earlier
                // state.
                Grid.SelectedObject = sections[Sections.SelectedIndex].Make();
            }
        }

        /// <summary>
        /// A changed value is converted back into the machine at once, the sections are shown anew
        /// so their rows follow, and the program is simulated again.
        /// </summary>
        internal void OnValueChanged(object sender, PropertyValueChangedEventArgs e)
        {
            // Uses the section still selected; the rebuild comes after, because applying can
            // change how many sections there are.
            sections[Sections.SelectedIndex].Apply(Grid.SelectedObject);
            // Rebuilt so the section list and the shown object match the new counts and
            // attributes.
            FillSections();
            ShowSection();
            Simulate();
        }

        /// <summary>
        /// Reads the program with the machine's lexer, builds the moves, compensates the tools,
        /// applies the kinematics, times the moves, and shows the list and the scene. The progress
        /// handler keeps the window answering, so that Cancel can stop the run.
        /// </summary>
        internal void Simulate()
        {
            // Cleared so a click from an earlier run does not stop this one.
            cancel = false;
            // DoEvents in the progress handler lets input through during the run; with these
            // disabled, no click or grid edit can start a nested run.
            SimulateButton.Enabled = false;
            Grid.Enabled = false;
            // Colours the text with the current lexer before it is parsed.
            ColourProgram();
            PathProcessor.MoveBuilder builder = new PathProcessor.MoveBuilder();
            builder.Blocks = ProgramParser.Parse(ProgramText.Text, Lexer);
            builder.AddProgressHandler((sender, e) =>
            {
                Progress.Value = e.Percent;
                Application.DoEvents();
                // Passes the flag back at each report, which is how Cancel reaches the builder.
                e.Cancel = cancel;
            });
            try
            {
                // BuildMoves returns the stock through this ref argument.
                ncStock stock = null;
                // Each later stage works on the moves from the one before it, taking the list by
                // ref so it may replace it; times are worked out last, on the final geometry.
                List<ncMove> moves = PathProcessor.BuildMoves(builder, Machine, ref stock);
                PathProcessor.ApplyToolCompensation(ref moves, Tools);
                PathProcessor.ApplyKinematics(ref moves, Kin);
                PathProcessor.ComputeTimes(ref moves);
                // Stored only after every stage returns; if one throws, the old moves and stock
                // stay, the finally block turns the controls back on, and the list and scene are
                // not redrawn.
                Moves = moves;
                Stock = stock;
            }
            finally
            {
                SimulateButton.Enabled = true;
                Grid.Enabled = true;
            }
            ShowMoves();
            BuildScene();
        }

        private void ColourProgram()
        {
            // Selecting text for colouring moves the caret, so its place is saved here and
            // restored at the end.
            int caret = ProgramText.SelectionStart;
            ProgramText.SelectAll();
            // Everything goes back to black first, so text that no longer matches an entry loses
            // its old colour.
            ProgramText.SelectionColor = Color.Black;
            int offset = 0;
            foreach (string line in ProgramText.Lines)
            {
                foreach (ProgramParser.Token token in ProgramParser.Lex(line, Lexer))
                {
                    // Token indexes count from the start of their line; offset turns them into
                    // indexes in the whole text.
                    ProgramText.Select(offset + token.Index, token.Length);
                    ProgramText.SelectionColor = token.Entry.Color;
                }
                // The box's text separates lines with a single newline, so each line takes its
                // length plus one.
                offset += line.Length + 1;
            }
            ProgramText.Select(caret, 0);
        }

        private void ShowMoves()
        {
            MoveList.BeginUpdate();
            MoveList.Items.Clear();
            foreach (ncMove move in Moves)
            {
                MoveList.Items.Add(new ListViewItem(new[] { move.Line.ToString(), move.Type.ToString(), Format(move.P.X), Format(move.P.Y), Format(move.P.Z), Format(move.F), Format(move.RadiusOffset), Format(move.Length), Format(move.MoveTime) }));
            }
            MoveList.EndUpdate();
            // Totals are sums over all moves, shown in the same format as the rows.
            Totals.Text = string.Format(CultureInfo.InvariantCulture, "{0} moves, length {1}, time {2}", Moves.Count, Format(Moves.Sum(m => m.Length)), Format(Moves.Sum(m => m.MoveTime)));
        }

        private static string Format(double value)
        {
            // At most three decimals, no trailing zeros and a dot separator: 1.23456 gives
            // "1.235", 2.0 gives "2".
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static Vector3 ToVector(Color color)
        {
            // Scales each 0 to 255 channel into 0 to 1: (255, 128, 0) gives about (1, 0.502, 0).
            return new Vector3(color.R / 255f, color.G / 255f, color.B / 255f);
        }

        private void BuildScene()
        {
            Scene.Objects.Clear();
            Scene.Lines.Clear();
            // One toolpath line per run of moves with one tool, with the kin for its cut sweep.
            for (int start = 0, i = 1; i <= Moves.Count; i++)
            {
                // A run ends where the tool number changes or the list ends: tools 1, 1, 2 give
                // lines for moves 0 to 1 and for move 2.
                if (i == Moves.Count || Moves[i].ToolNb != Moves[start].ToolNb)
                {
                    // With no tool of that number, the run is drawn in black.
                    ncTool runTool = Tools.Find(t => t.Nb == Moves[start].ToolNb);
                    Scene.Lines.Add(new ToolpathScene.ToolpathLine(Moves.GetRange(start, i - start), runTool?.Color ?? Color.Black, Kin));
                    start = i;
                }
            }
            Scene.Objects.Add(new ToolpathScene.StockObject(Color.Gray, Stock) { IsVisible = true });
            ncMove last = Moves.Last();
            // If no tool in the list has the last move's number, a tool with that number is made
            // here so the tool body can still be built.
            ncTool tool = Tools.Find(t => t.Nb == last.ToolNb) ?? new ncTool(string.Empty, last.ToolNb, Color.Black);
            foreach (ToolpathScene.ToolBody body in ToolpathScene.BuildToolMeshes(tool, Color.Black))
            {
                // Each tool body is placed at the end point of the last move.
                body.TipOffset = new Vector3((float)last.P.X, (float)last.P.Y, (float)last.P.Z);
                body.Transform = Matrix4.CreateTranslation(body.TipOffset);
                Scene.Objects.Add(body);
            }
            // Elements with an empty STL name, such as the default one, get no mesh.
            foreach (ncKinElement element in Kin.Elements.Where(el => !string.IsNullOrEmpty(el.Part.StlFileName)))
            {
                Scene.Objects.Add(new ToolpathScene.MeshObject(element.Part.StlFileName, ToVector(element.Part.Color), element.Part) { IsVisible = true });
            }
            if (!string.IsNullOrEmpty(PartFile))
            {
                // The part is placed by the machine's part positioning and drawn in the default
                // part colour.
                ncPart part = new ncPart { StlFileName = PartFile, Position = Machine.PartPositioning };
                Scene.Objects.Add(new ToolpathScene.MeshObject(PartFile, ToVector(part.Color), part) { IsVisible = true });
            }
            // The corner marker: a cube, an arrow per axis and its label.
            Scene.Objects.Add(new ToolpathScene.CutterShape(new Vector3(0.8f, 0.8f, 0.8f), -1));
            Color[] axes = { Color.Red, Color.Green, Color.Blue };
            for (int axis = 0; axis < 3; axis++)
            {
                // Index 0, 1 and 2 pair red, green and blue, and the same index picks the glyph
                // kind.
                Scene.Objects.Add(new ToolpathScene.CutterShape(ToVector(axes[axis]), axis));
                Scene.Objects.Add(new ToolpathScene.AxisGlyph((ToolpathScene.AxisGlyph.GlyphKind)axis, ToVector(axes[axis]), 2f));
            }
            // Asks the scene to repaint with the new objects.
            Scene.Invalidate();
        }
    }
}
