/*
 * Turns a program's text into a tree of program blocks. Lex applies the lexer entries' regular
 * expressions to one line and returns its tokens in line order. Parse walks the lines, and on each
 * line the control tokens (IF, WHILE, ELSE, their ends, and subprogram start and end) switch which
 * tree node and item list receive what follows. Every other run of tokens goes to Build, which
 * groups the run's value words by command and turns the run into block items, including at most
 * one move. Parse's current program node, its item list, its stack of open frames and the cycle
 * flag it passes to Build by reference carry over from line to line. DefaultLexer supplies the
 * entries for a plain ISO program; their order matters, because text cut out by an earlier entry
 * is never seen by a later one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BeldeNia;
using Cmd = BeldeNia.ncLexerLink.CmdType;

namespace MeshGeneration
{
    /// <summary>
    /// Reads a program's text with a list of lexer entries into the block tree that
    /// PathProcessor.MoveBuilder runs: the main program at the root, one child per subprogram, and
    /// one child per IF, ELSE or WHILE body of the program it stands in.
    /// </summary>
    internal static class ProgramParser
    {
        /// <summary>
        /// Holds one link's result for one match; Index and Length cover the whole match in the
        /// line, so all tokens of one match share them.
        /// </summary>
        internal class Token
        {
            internal int Index;
            internal int Length;
            internal ncLexerEntry Entry;
            internal Cmd Cmd;
            // Null when the link extracts nothing.
            internal string Text;
        }

        /// <summary>
        /// Commands that set a move's type; Build takes the last of these on a line.
        /// </summary>
        private static readonly Cmd[] MoveTypes = { Cmd.Rapid, Cmd.Linear, Cmd.CircularCW, Cmd.CircularCCW, Cmd.CircularAPT };
        /// <summary>
        /// Tokens that carry a value for other commands rather than act themselves. Build gathers
        /// them by command, so a later word of the same command replaces an earlier one.
        /// </summary>
        private static readonly Cmd[] Words = { Cmd.X, Cmd.Y, Cmd.Z, Cmd.XRelative, Cmd.YRelative, Cmd.ZRelative, Cmd.A, Cmd.B, Cmd.C, Cmd.I, Cmd.J, Cmd.K, Cmd.Radius, Cmd.Feed, Cmd.Speed, Cmd.RepeatCount, Cmd.CustomPlaneX, Cmd.CustomPlaneY, Cmd.CustomPlaneZ, Cmd.BlockNumber };
        // Commands that take the line's axis words, so that these make no move.
        private static readonly Cmd[] AxisReaders = { Cmd.GoViaPoint, Cmd.TiltOffset, Cmd.OffsetTable, Cmd.WorkAreaMin, Cmd.WorkAreaMax, Cmd.Scale, Cmd.Rotation, Cmd.BevelAngle };

        /// <summary>
        /// Each entry's Pattern is tried on the line in list order; each match gives one token per
        /// link. An entry that is not kept has its matched text blanked out before the next
        /// entries run. Tokens keep their order in the line.
        /// </summary>
        internal static List<Token> Lex(string line, List<ncLexerEntry> lexer)
        {
            List<Token> tokens = new List<Token>();
            foreach (ncLexerEntry entry in lexer)
            {
                MatchCollection matches;
                try
                {
                    // When Regex rejects a pattern it throws ArgumentException; only that entry is
                    // skipped for this line, and the other entries still run.
                    matches = Regex.Matches(line, entry.Pattern);
                }
                catch (ArgumentException)
                {
                    continue;
                }
                // Empty matches are dropped, so a pattern that can match nothing adds no tokens
                // and blanks no text.
                foreach (Match match in matches.Cast<Match>().Where(m => m.Length > 0))
                {
                    foreach (ncLexerLink link in entry.Links)
                    {
                        // The link's own pattern runs on the matched text only; a null pattern
                        // becomes the empty pattern, which always matches.
                        Match inner = Regex.Match(match.Value, link.Pattern ?? string.Empty);
                        tokens.Add(new Token
                        {
                            Index = match.Index,
                            Length = match.Length,
                            Entry = entry,
                            Cmd = link.Cmd,
                            Text = inner.Success && link.Extract ? inner.Groups[link.ExtractId].Value : null
                        });
                    }
                    // An entry with no links still gives one token, with Cmd.None, which Parse
                    // then drops.
                    if (entry.Links.Count == 0)
                    {
                        tokens.Add(new Token { Index = match.Index, Length = match.Length, Entry = entry, Cmd = Cmd.None });
                    }
                    if (!entry.KeepIfFound)
                    {
                        // Spaces keep the line's length, so indexes already taken, in this entry
                        // and in earlier ones, still point at the right characters, and no later
                        // entry can match the blanked text.
                        line = line.Substring(0, match.Index) + new string(' ', match.Length) + line.Substring(match.Index + match.Length);
                    }
                }
            }
            // OrderBy is stable, so the tokens of one match keep their link order.
            return tokens.OrderBy(t => t.Index).ToList();
        }

        // A word's value: a number, a variable, or a bracketed expression (one level of nested
        // brackets).
        private const string WordValue = @"([-+]?(?:\d+\.?\d*|\.\d+)|[-+]?#\d+|[-+]?\[(?:[^\[\]]|\[[^\[\]]*\])*\])";
        /// <summary>
        /// A bracketed condition with one level of inner brackets, kept together with its outer
        /// brackets; for example, [#1 GT [2*3]] is a single condition.
        /// </summary>
        private const string Condition = @"(\[(?:[^\[\]]|\[[^\[\]]*\])*\])";
        // No digit or decimal point may follow a code, so G1 is not read in G17 or G91.1.
        private const string CodeEnd = @"(?![\d.])";

        /// <summary>
        /// The lexer for a plain ISO milling program. Entries whose text must not be read again
        /// (comments, conditions, words) are cut out of the line.
        /// </summary>
        internal static List<ncLexerEntry> DefaultLexer()
        {
            // The entries are tried in the order they are added, so comments and long keywords
            // come before the short codes and single letters that appear inside them.
            List<ncLexerEntry> lexer = new List<ncLexerEntry>();
            // The entry is named after its first link's command, or gets an empty name. A link's
            // Group is the inner group whose text the token keeps; a negative Group marks a link
            // that extracts nothing, and it is passed as group 0.
            void Add(Color color, string pattern, params (string Pattern, Cmd Cmd, int Group)[] links)
            {
                ncLexerEntry entry = new ncLexerEntry(color, links.Length > 0 ? links[0].Cmd.ToString() : string.Empty, pattern, false);
                foreach (var link in links)
                {
                    entry.Links.Add(new ncLexerLink(link.Pattern, link.Cmd, link.Group >= 0, Math.Max(link.Group, 0)));
                }
                lexer.Add(entry);
            }
            // Each link of a code uses the code itself as its pattern and extracts nothing, one
            // link per command, so a single code can give several tokens, as G90 does.
            void Code(Color color, string code, params Cmd[] cmds)
            {
                Add(color, code + CodeEnd, cmds.Select(c => (code, c, -1)).ToArray());
            }
            // Comments come first, so that letters inside them are not read later as codes or
            // words.
            Add(Color.ForestGreen, @"\([^)]*\)", (@"\((.*)\)", Cmd.Comment, 1));
            Add(Color.ForestGreen, @";.*$", (@";(.*)", Cmd.Comment, 1));
            // Keywords for the commands that ISO has no common code for, and the plane's normal
            // words, before any shorter pattern that their text holds.
            Code(Color.Blue, "WORKAREAMIN", Cmd.WorkAreaMin);
            Code(Color.Blue, "WORKAREAMAX", Cmd.WorkAreaMax);
            // The link takes the first number, variable or bracket in the matched text, so
            // DEPTHCUT 2.5 gives 2.5.
            Add(Color.Blue, @"DEPTHCUT\s*" + WordValue, (WordValue, Cmd.DepthCut, 1));
            Code(Color.Blue, "BEVELANGLE", Cmd.BevelAngle);
            // The name is the first run of non-space characters after a space.
            Add(Color.Red, @"NAMEDSUBPROGRAM\s+\S+", (@"\s(\S+)", Cmd.NamedSubProgram, 1));
            Add(Color.Red, @"PROGRAMSWITCH\s+\S+", (@"\s(\S+)", Cmd.ProgramSwitch, 1));
            Code(Color.Blue, "CIRCULARAPT", Cmd.CircularAPT);
            // The keyword is the command's name upper-cased, such as CUSTOMPLANEX, and its value
            // is read the same way as an axis word's.
            foreach (Cmd word in new[] { Cmd.CustomPlaneX, Cmd.CustomPlaneY, Cmd.CustomPlaneZ })
            {
                Add(Color.Black, word.ToString().ToUpperInvariant() + @"\s*" + WordValue, (WordValue, word, 1));
            }
            // The line's block number; Parse gives it to every item on the line.
            Add(Color.Gray, @"N\d+", (@"N(\d+)", Cmd.BlockNumber, 1));
            // The condition keeps its brackets and becomes the IF's expression.
            Add(Color.DarkMagenta, @"IF\s*" + Condition, (Condition, Cmd.If, 1));
            Add(Color.DarkMagenta, @"ELSE", ("ELSE", Cmd.Else, -1));
            // ENDIF comes before END, so that its END is not taken as the end of a WHILE.
            Add(Color.DarkMagenta, @"ENDIF", ("ENDIF", Cmd.EndIf, -1));
            // A DO and its number after the condition are part of the match but give no token.
            Add(Color.DarkMagenta, @"WHILE\s*" + Condition + @"(\s*DO\d*)?", (Condition, Cmd.While, 1));
            // The number after END gives no token, so an END closes whichever IF or WHILE frame is
            // innermost.
            Add(Color.DarkMagenta, @"END\d*", ("END", Cmd.EndWhile, -1));
            Add(Color.DarkMagenta, @"GOTO\s*" + WordValue, (WordValue, Cmd.Loop, 1));
            // Everything from the variable to the end of the line is one assignment, so words
            // after it on that line are not read separately. Group 0 keeps the whole "#n = value".
            Add(Color.SaddleBrown, @"#\d+\s*=.*$", (@".*", Cmd.VariableSet, 0));
            // A program number counts only at the start of a line.
            Add(Color.Red, @"^\s*O\d+", (@"O(\d+)", Cmd.SubProgram, 1));
            Add(Color.Red, @"M98\s*P\d+", (@"P(\d+)", Cmd.SubProgramCall, 1));
            Add(Color.Red, @"M99" + CodeEnd, ("M99", Cmd.SubProgramEnd, -1));
            // M30, M2 and M02 all end the program.
            Add(Color.Red, @"M30" + CodeEnd + @"|M0?2" + CodeEnd, ("M", Cmd.ProgramEnd, -1));
            // An M6 or M06 after the tool number is part of the same tool change.
            Add(Color.Purple, @"T\d+(\s*M0?6" + CodeEnd + ")?", (@"T(\d+)", Cmd.ToolChange, 1));
            // A G followed by a variable or bracket gives a mode selector that carries that value.
            Add(Color.Blue, @"G(?=[-+]?[#\[])" + WordValue, (WordValue, Cmd.ModeSelector, 1));
            Code(Color.Blue, "G0?0", Cmd.Rapid);
            Code(Color.Blue, "G0?1", Cmd.Linear);
            Code(Color.Blue, "G0?2", Cmd.CircularCW);
            Code(Color.Blue, "G0?3", Cmd.CircularCCW);
            Code(Color.Blue, "G17", Cmd.PlaneXy);
            Code(Color.Blue, "G18", Cmd.PlaneXz);
            Code(Color.Blue, "G19", Cmd.PlaneYz);
            // G90.1 and G91.1 set how I, J and K are read.
            Code(Color.Blue, @"G90\.1", Cmd.IjkAbsolute);
            Code(Color.Blue, @"G91\.1", Cmd.IjkRelative);
            Code(Color.Blue, "G90", Cmd.XyzAbsolute, Cmd.AbcAbsolute);
            Code(Color.Blue, "G91", Cmd.XyzRelative, Cmd.AbcRelative);
            Code(Color.Blue, "G40", Cmd.MaterialNone);
            Code(Color.Blue, "G41", Cmd.MaterialLeft);
            Code(Color.Blue, "G42", Cmd.MaterialRight);
            // The link keeps the 54 to 59, which Build turns into offsets 1 to 6.
            Add(Color.Blue, "G5[4-9]" + CodeEnd, (@"5\d", Cmd.OffsetSelect, 0));
            Code(Color.Blue, @"G28\.1", Cmd.SetHome);
            Code(Color.Blue, "G28", Cmd.GoViaPoint);
            Code(Color.Blue, "G30", Cmd.GoHome);
            Code(Color.Blue, "G53", Cmd.ReturnToHome);
            Code(Color.Blue, "G52", Cmd.OffsetTable);
            Code(Color.Blue, @"G68\.2", Cmd.TiltOffset);
            Code(Color.Blue, "G68", Cmd.Rotation);
            // G69 cancels the rotation (an angle of 0) and the tilt.
            Code(Color.Blue, "G69", Cmd.Rotation, Cmd.TiltClear);
            Code(Color.Blue, "G51", Cmd.Scale);
            // G50 cancels the scaling (factors of 1).
            Code(Color.Blue, "G50", Cmd.Scale);
            // G81 turns the cycle state on and G80 turns it off; Build keeps track of it.
            Code(Color.Blue, "G81", Cmd.Repeated);
            Code(Color.Blue, "G80", Cmd.CycleReset);
            Code(Color.Blue, "G98", Cmd.CycleStartMode);
            Code(Color.Blue, "G99", Cmd.CycleEndMode);
            // Axis words come last, after the keywords and codes that contain these letters have
            // been cut out; the letter in the pattern is the command's name.
            foreach (Cmd word in new[] { Cmd.X, Cmd.Y, Cmd.Z, Cmd.A, Cmd.B, Cmd.C, Cmd.I, Cmd.J, Cmd.K })
            {
                Add(Color.Black, word + @"\s*" + WordValue, (WordValue, word, 1));
            }
            // U, V and W are the relative forms of X, Y and Z.
            Add(Color.Black, @"U\s*" + WordValue, (WordValue, Cmd.XRelative, 1));
            Add(Color.Black, @"V\s*" + WordValue, (WordValue, Cmd.YRelative, 1));
            Add(Color.Black, @"W\s*" + WordValue, (WordValue, Cmd.ZRelative, 1));
            // R is read as an arc radius, a rotation angle or a cycle level, depending on the
            // line's other commands.
            Add(Color.Black, @"R\s*" + WordValue, (WordValue, Cmd.Radius, 1));
            // L is a subprogram call's repeat count or a cycle's increment.
            Add(Color.Black, @"L\s*" + WordValue, (WordValue, Cmd.RepeatCount, 1));
            Add(Color.DarkOrange, @"F\s*" + WordValue, (WordValue, Cmd.Feed, 1));
            Add(Color.DarkOrange, @"S\s*" + WordValue, (WordValue, Cmd.Speed, 1));
            return lexer;
        }

        /// <summary>
        /// An open IF or WHILE. Outer is the item list restored when it closes, Condition is the
        /// command an ELSE adds a label to, and OneLine marks an IF that closes at the end of its
        /// own line.
        /// </summary>
        private class Frame
        {
            internal List<PathProcessor.BlockItem> Outer;
            internal PathProcessor.ConditionCommand Condition;
            internal bool OneLine;
        }

        /// <summary>
        /// Reads the text line by line. On each line, the tokens before a control token are built
        /// into the current list first, so items keep their order when the target body changes.
        /// </summary>
        internal static Tree<PathProcessor.ProgramBlock> Parse(string text, List<ncLexerEntry> lexer)
        {
            Tree<PathProcessor.ProgramBlock> root = new Tree<PathProcessor.ProgramBlock>(new PathProcessor.ProgramBlock());
            Tree<PathProcessor.ProgramBlock> program = root;
            List<PathProcessor.BlockItem> items = root.GetValue().Items;
            Stack<Frame> frames = new Stack<Frame>();
            // The cycle state outlives the line and any body: after a G81, lines with axis words
            // stay cycle moves until a move type or G80 appears.
            bool cycle = false;
            // Counts labels across the whole text, so names such as If:1 and Else:2 never repeat.
            int labels = 0;
            // Windows line ends become plain ones before the split; line numbers count from 1.
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            for (int index = 0; index < lines.Length; index++)
            {
                int line = index + 1;
                List<Token> tokens = Lex(lines[index], lexer).Where(t => t.Cmd != Cmd.None).ToList();
                Token number = tokens.FirstOrDefault(t => t.Cmd == Cmd.BlockNumber);
                // The first N word numbers every item on the line; when there is none, or it is
                // not an integer, 0 is used.
                int block = number != null && int.TryParse(number.Text, out int n) ? n : 0;
                List<Token> pending = new List<Token>();
                foreach (Token token in tokens)
                {
                    switch (token.Cmd)
                    {
                        case Cmd.If:
                        case Cmd.While:
                        case Cmd.Else:
                            // Tokens earlier on the line go to the current list before the body
                            // changes.
                            Build(items, pending, line, block, ref cycle);
                            pending.Clear();
                            PathProcessor.ConditionCommand condition;
                            if (token.Cmd == Cmd.Else)
                            {
                                // An ELSE with no open IF or WHILE is ignored.
                                if (!frames.Any()) continue;
                                // An ELSE adds a label to the open condition and pushes no frame,
                                // so a single ENDIF closes both branches.
                                condition = frames.Peek().Condition;
                            }
                            else
                            {
                                condition = new PathProcessor.ConditionCommand(line, block, token.Cmd == Cmd.If ? PathProcessor.ConditionCommand.ConditionKind.ForEachLabel : PathProcessor.ConditionCommand.ConditionKind.WhileTrue);
                                // The condition sits in the outer list, and its bodies become
                                // children of the current program node.
                                items.Add(condition);
                                // An IF followed by more on its line holds just the rest of that line.
                                bool oneLine = token.Cmd == Cmd.If && tokens.Any(t => t.Index > token.Index && t.Cmd != Cmd.Comment);
                                frames.Push(new Frame { Outer = items, Condition = condition, OneLine = oneLine });
                            }
                            // An ELSE is a last label whose condition always holds.
                            condition.Expressions.Add(token.Cmd == Cmd.Else ? "1" : token.Text ?? string.Empty);
                            Tree<PathProcessor.ProgramBlock> label = new Tree<PathProcessor.ProgramBlock>(new PathProcessor.ProgramBlock());
                            // For example, IF [#1 EQ 1] X5 on one line adds the condition with
                            // expression [#1 EQ 1] and a child If:1 that holds the move X5.
                            // Because the IF is one-line, it closes when the line ends.
                            label.GetValue().Name = token.Cmd + ":" + (++labels);
                            condition.Labels.Add(label.GetValue().Name);
                            program.GetChildren().Add(label);
                            items = label.GetValue().Items;
                            continue;
                        case Cmd.EndIf:
                        case Cmd.EndWhile:
                            Build(items, pending, line, block, ref cycle);
                            pending.Clear();
                            // A closing token with no open frame leaves the list unchanged.
                            if (frames.Any()) items = frames.Pop().Outer;
                            continue;
                        case Cmd.SubProgram:
                            Build(items, pending, line, block, ref cycle);
                            pending.Clear();
                            // A program number starts a subprogram node under the root, named by
                            // that number; any frames still open before it are dropped.
                            program = new Tree<PathProcessor.ProgramBlock>(new PathProcessor.ProgramBlock());
                            program.GetValue().Name = token.Text ?? string.Empty;
                            root.GetChildren().Add(program);
                            items = program.GetValue().Items;
                            frames.Clear();
                            continue;
                        case Cmd.SubProgramEnd:
                            Build(items, pending, line, block, ref cycle);
                            pending.Clear();
                            // M99 sends what follows back to the main program at the root.
                            program = root;
                            items = root.GetValue().Items;
                            frames.Clear();
                            continue;
                    }
                    pending.Add(token);
                }
                // Builds the rest of the line, after its last control token.
                Build(items, pending, line, block, ref cycle);
                // Only the innermost frame is checked, so a one-line IF closes here, together with
                // any ELSE on the same line.
                if (frames.Any() && frames.Peek().OneLine)
                {
                    items = frames.Pop().Outer;
                }
            }
            return root;
        }

        /// <summary>
        /// Turns one line's tokens into block items: its commands in their order, then at most one
        /// move, then the program end.
        /// </summary>
        private static void Build(List<PathProcessor.BlockItem> items, List<Token> tokens, int line, int block, ref bool cycle)
        {
            // A run with no tokens adds no items, so the flushes around control tokens add nothing
            // on their own.
            if (!tokens.Any()) return;
            Dictionary<Cmd, string> words = new Dictionary<Cmd, string>();
            // Each word command keeps the last text in the run, or empty text when the link
            // extracted nothing; X1 X2 gives X2.
            foreach (Token token in tokens.Where(t => Words.Contains(t.Cmd)))
            {
                words[token.Cmd] = token.Text ?? string.Empty;
            }
            List<Token> commands = tokens.Where(t => !Words.Contains(t.Cmd)).ToList();
            // When a command such as G28 or G52 reads the axis words, they make no move unless
            // something else calls for one.
            bool axesRead = commands.Any(t => AxisReaders.Contains(t.Cmd));
            bool moveTyped = commands.Any(t => MoveTypes.Contains(t.Cmd));
            // A move type or G80 ends a cycle before G81 is checked, so a G81 on the same line as
            // either still turns it on.
            if (moveTyped || commands.Any(t => t.Cmd == Cmd.CycleReset)) cycle = false;
            if (commands.Any(t => t.Cmd == Cmd.Repeated)) cycle = true;
            // The program end is held back and added last, after the line's move.
            PathProcessor.BlockItem end = null;
            foreach (Token token in commands)
            {
                string text = token.Text ?? string.Empty;
                switch (token.Cmd)
                {
                    case Cmd.SetHome:
                        items.Add(new PathProcessor.HomeCommand(line, block, PathProcessor.HomeCommand.HomeAction.SetHome));
                        break;
                    case Cmd.GoHome:
                        items.Add(new PathProcessor.HomeCommand(line, block, PathProcessor.HomeCommand.HomeAction.GoHome));
                        break;
                    case Cmd.GoViaPoint:
                        PathProcessor.HomeCommand home = new PathProcessor.HomeCommand(line, block, PathProcessor.HomeCommand.HomeAction.GoViaPoint);
                        Fill(home.ViaPoint, words, Cmd.X, Cmd.Y, Cmd.Z);
                        Fill(home.EndPoint, words, Cmd.A, Cmd.B, Cmd.C);
                        items.Add(home);
                        break;
                    case Cmd.TiltOffset:
                    case Cmd.TiltClear:
                        PathProcessor.TiltCommand tilt = new PathProcessor.TiltCommand(line, block, token.Cmd == Cmd.TiltClear);
                        Fill(tilt.TiltVector, words, Cmd.X, Cmd.Y, Cmd.Z);
                        Fill(tilt.TiltAngles, words, Cmd.A, Cmd.B, Cmd.C);
                        items.Add(tilt);
                        break;
                    case Cmd.OffsetTable:
                        PathProcessor.OffsetSetCommand offset = new PathProcessor.OffsetSetCommand(line, block);
                        Fill(offset.XyzOffset, words, Cmd.X, Cmd.Y, Cmd.Z);
                        Fill(offset.AbcOffset, words, Cmd.A, Cmd.B, Cmd.C);
                        items.Add(offset);
                        break;
                    case Cmd.OffsetSelect:
                        // G54 to G59 become offsets 1 to 6.
                        items.Add(new PathProcessor.OffsetSelectCommand(line, block, (int)Number(text) - 53));
                        break;
                    case Cmd.WorkAreaMin:
                    case Cmd.WorkAreaMax:
                        PathProcessor.ReferenceAreaCommand area = new PathProcessor.ReferenceAreaCommand(line, block);
                        Fill(token.Cmd == Cmd.WorkAreaMin ? area.Min : area.Max, words, Cmd.X, Cmd.Y, Cmd.Z);
                        items.Add(area);
                        break;
                    case Cmd.Scale:
                        PathProcessor.ScaleCommand scale = new PathProcessor.ScaleCommand(line, block);
                        Fill(scale.Origin, words, Cmd.X, Cmd.Y, Cmd.Z);
                        // X, Y and Z give the scale origin, and I, J and K give the factors.
                        Fill(scale.Scale, words, Cmd.I, Cmd.J, Cmd.K);
                        items.Add(scale);
                        break;
                    case Cmd.Rotation:
                        PathProcessor.RotationCommand rotation = new PathProcessor.RotationCommand(line, block);
                        Fill(rotation.Center, words, Cmd.X, Cmd.Y, Cmd.Z);
                        // Here R is the rotation angle; the move branch below leaves R alone on
                        // rotation lines.
                        if (words.ContainsKey(Cmd.Radius)) rotation.Angle = Value(words[Cmd.Radius]);
                        items.Add(rotation);
                        break;
                    case Cmd.BevelAngle:
                        PathProcessor.BevelCommand bevel = new PathProcessor.BevelCommand(line, block);
                        // Bevel angles accept plain numbers only; any other text becomes NaN.
                        if (words.ContainsKey(Cmd.A)) bevel.AngleA = Number(words[Cmd.A]);
                        if (words.ContainsKey(Cmd.B)) bevel.AngleB = Number(words[Cmd.B]);
                        items.Add(bevel);
                        break;
                    case Cmd.ToolChange:
                        items.Add(new PathProcessor.ToolChangeCommand(line, block, (int)Number(text)));
                        break;
                    case Cmd.DepthCut:
                        items.Add(new PathProcessor.DepthCutCommand(line, block, Value(text)));
                        break;
                    case Cmd.VariableSet:
                        // The text is "name = value".
                        int equals = text.IndexOf('=');
                        if (equals < 0) break;
                        PathProcessor.VariableCommand variable = new PathProcessor.VariableCommand(line, block);
                        variable.VariableName = text.Substring(0, equals).Trim();
                        // A plain number becomes the value and anything else the formula. So #1 =
                        // 2.5 stores 2.5, and #2 = #1*2 stores the formula #1*2, each under its
                        // left-hand name.
                        string formula = text.Substring(equals + 1).Trim();
                        if (IsNumber(formula)) variable.Value = Number(formula);
                        else variable.Formula = formula;
                        items.Add(variable);
                        break;
                    case Cmd.Comment:
                        items.Add(new PathProcessor.CommentCommand(line, block, text));
                        break;
                    case Cmd.ProgramSwitch:
                        items.Add(new PathProcessor.ProgramCallCommand(line, block, text));
                        break;
                    case Cmd.SubProgramCall:
                        PathProcessor.SubProgramCallCommand call = new PathProcessor.SubProgramCallCommand(line, block);
                        call.Name = text;
                        if (words.ContainsKey(Cmd.RepeatCount)) call.RepeatCount = Value(words[Cmd.RepeatCount]);
                        items.Add(call);
                        break;
                    case Cmd.NamedSubProgram:
                        items.Add(new PathProcessor.NamedSubProgramCommand(line, block, text));
                        break;
                    case Cmd.Loop:
                        // A numeric GOTO gives a number target; any other text gives an
                        // expression.
                        items.Add(IsNumber(text) ? new PathProcessor.LoopCommand(line, block, (int)Number(text)) : new PathProcessor.LoopCommand(line, block, text));
                        break;
                    case Cmd.ProgramEnd:
                        end = new PathProcessor.BlockItem(line, block, PathProcessor.BlockItem.CommandKind.ProgramEnd);
                        break;
                    default:
                        // The modes are block items of the kind of the same name.
                        if (Enum.TryParse(token.Cmd.ToString(), out PathProcessor.BlockItem.CommandKind kind))
                        {
                            items.Add(new PathProcessor.BlockItem(line, block, kind));
                        }
                        break;
                }
            }
            // Arc centre words count as axes here, but feed and speed do not.
            bool axes = new[] { Cmd.X, Cmd.Y, Cmd.Z, Cmd.XRelative, Cmd.YRelative, Cmd.ZRelative, Cmd.A, Cmd.B, Cmd.C, Cmd.I, Cmd.J, Cmd.K }.Any(words.ContainsKey);
            // A G81 cycle start, a G53 return or a mode selector makes a move even when there are
            // no axis words.
            bool flagged = commands.Any(t => t.Cmd == Cmd.Repeated || t.Cmd == Cmd.ReturnToHome || t.Cmd == Cmd.ModeSelector);
            // For example, X10 alone makes a move with no type given, while G28 X0 Y0 makes only
            // the via-point command, because G28 reads the axes.
            if (moveTyped || flagged || (axes && !axesRead))
            {
                // The last move type wins: G0 G1 X5 gives a linear move.
                Token type = commands.LastOrDefault(t => MoveTypes.Contains(t.Cmd));
                // The command's name is parsed as the move type of the same name.
                PathProcessor.MoveCommand move = type != null
                    ? new PathProcessor.MoveCommand(line, block, (ncMove.MoveType)Enum.Parse(typeof(ncMove.MoveType), type.Cmd.ToString()))
                    : new PathProcessor.MoveCommand(line, block);
                // Absolute and relative words fill the same End, with relative words last. So X1
                // U2 leaves End.X at 2 with XRelative set.
                Fill(move.End, words, Cmd.X, Cmd.Y, Cmd.Z);
                Fill(move.End, words, Cmd.XRelative, Cmd.YRelative, Cmd.ZRelative);
                move.End.XRelative = words.ContainsKey(Cmd.XRelative);
                move.End.YRelative = words.ContainsKey(Cmd.YRelative);
                move.End.ZRelative = words.ContainsKey(Cmd.ZRelative);
                Fill(move.EndAngles, words, Cmd.A, Cmd.B, Cmd.C);
                Fill(move.ArcCenter, words, Cmd.I, Cmd.J, Cmd.K);
                if (words.ContainsKey(Cmd.Feed)) move.Feed = Value(words[Cmd.Feed]);
                if (words.ContainsKey(Cmd.Speed)) move.Speed = Value(words[Cmd.Speed]);
                Token selector = commands.FirstOrDefault(t => t.Cmd == Cmd.ModeSelector);
                if (selector != null) move.ModeSelector = Value(selector.Text ?? string.Empty);
                move.ReturnToHome = commands.Any(t => t.Cmd == Cmd.ReturnToHome);
                if (new[] { Cmd.CustomPlaneX, Cmd.CustomPlaneY, Cmd.CustomPlaneZ }.Any(words.ContainsKey))
                {
                    // Components of the custom plane that no word sets stay at 0.
                    move.CustomPlane = new PathProcessor.VectorExpression(0, 0, 0);
                    Fill(move.CustomPlane, words, Cmd.CustomPlaneX, Cmd.CustomPlaneY, Cmd.CustomPlaneZ);
                }
                // A move type on the line gives a plain move, even when G81 is on that line too.
                if (cycle && type == null)
                {
                    // A cycle move: R is the level the rapid goes down to, L the repetitions.
                    move.MoveType = ncMove.MoveType.Rapid;
                    move.Repeated = true;
                    move.Cycle = new PathProcessor.CycleState();
                    if (words.ContainsKey(Cmd.Radius)) move.Cycle.Depth = Value(words[Cmd.Radius]);
                    if (words.ContainsKey(Cmd.RepeatCount)) move.Cycle.Increment = Value(words[Cmd.RepeatCount]);
                }
                else if (words.ContainsKey(Cmd.Radius) && !commands.Any(t => t.Cmd == Cmd.Rotation))
                {
                    // Otherwise R is the arc radius, except on a rotation line, where it was taken
                    // as the angle.
                    move.Radius = Value(words[Cmd.Radius]);
                }
                items.Add(move);
            }
            else if (words.ContainsKey(Cmd.Feed) || words.ContainsKey(Cmd.Speed))
            {
                // A line with only feed or speed gives a feed-speed command; whichever is missing
                // becomes an empty value.
                items.Add(new PathProcessor.FeedSpeedCommand(line, block, words.ContainsKey(Cmd.Feed) ? Value(words[Cmd.Feed]) : new PathProcessor.ValueExpression(), words.ContainsKey(Cmd.Speed) ? Value(words[Cmd.Speed]) : new PathProcessor.ValueExpression(), null));
            }
            if (end != null) items.Add(end);
        }

        /// <summary>
        /// The Float style allows a sign, an exponent and surrounding spaces, while variables and
        /// brackets never count as numbers.
        /// </summary>
        private static bool IsNumber(string text)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        }

        private static double Number(string text)
        {
            // Text that is not a number gives NaN, which Fill stores alongside the expression
            // text.
            return IsNumber(text) ? double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture) : double.NaN;
        }

        // An invariant number becomes the value; any other text the expression evaluated when the
        // block runs.
        private static PathProcessor.ValueExpression Value(string text)
        {
            return IsNumber(text) ? new PathProcessor.ValueExpression(Number(text)) : new PathProcessor.ValueExpression(text);
        }

        private static void Fill(PathProcessor.VectorExpression vector, Dictionary<Cmd, string> words, Cmd x, Cmd y, Cmd z)
        {
            // A number fills the value and leaves the expression empty. Other text leaves NaN as
            // the value and keeps the text as the expression. A word that is absent leaves its
            // component as it was.
            if (words.TryGetValue(x, out string text)) { vector.X = Number(text); vector.XExpression = IsNumber(text) ? string.Empty : text; }
            if (words.TryGetValue(y, out text)) { vector.Y = Number(text); vector.YExpression = IsNumber(text) ? string.Empty : text; }
            if (words.TryGetValue(z, out text)) { vector.Z = Number(text); vector.ZExpression = IsNumber(text) ? string.Empty : text; }
        }
    }
}
