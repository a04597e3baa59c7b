namespace BeldeNia
{
    /// <summary>
    /// One token that a lexer entry's match gives: the command, and as its text the Pattern matched
    /// inside the entry's match (group ExtractId when Extract is set).
    /// </summary>
    public class ncLexerLink
    {
        /// <summary>
        /// What a token says. The members named after a BlockItem.CommandKind build that block
        /// item; the others set a field of the line's move or of the command that reads them.
        /// </summary>
        public enum CmdType
        {
            None,
            BlockNumber,
            // Move types; Repeated starts a modal cycle (its moves are Repeated until CycleReset
            // or another move type), CircularAPT turns about CustomPlane.
            Rapid, Linear, CircularCW, CircularCCW, CircularAPT, Repeated, ReturnToHome, ModeSelector,
            // End, with relative words for XRelative..ZRelative; EndAngles; ArcCenter.
            X, Y, Z, XRelative, YRelative, ZRelative, A, B, C, I, J, K,
            // Radius (the cycle's Depth in a cycle block; the angle of a Rotation).
            Radius, Feed, Speed,
            // The repetitions of a cycle or of a subprogram call.
            RepeatCount,
            CustomPlaneX, CustomPlaneY, CustomPlaneZ,
            // Commands that read the line's X Y Z (and A B C) words.
            SetHome, GoHome, GoViaPoint, TiltOffset, TiltClear, OffsetTable, WorkAreaMin, WorkAreaMax, Scale, Rotation, BevelAngle,
            // The work offset code: 54 selects table 1.
            OffsetSelect,
            XyzAbsolute, IjkAbsolute, AbcAbsolute, XyzRelative, IjkRelative, AbcRelative,
            PlaneXy, PlaneXz, PlaneYz,
            MaterialNone, MaterialLeft, MaterialRight,
            CycleReset, CycleStartMode, CycleEndMode,
            ToolChange, DepthCut, VariableSet, Comment,
            // Program structure: a subprogram from SubProgram to SubProgramEnd, its call, a named
            // subprogram, a jump to a block number, a switch to a marker comment, the end.
            SubProgram, SubProgramEnd, SubProgramCall, NamedSubProgram, Loop, ProgramSwitch, ProgramEnd,
            // Conditions: the text is the condition.
            If, Else, EndIf, While, EndWhile
        }

        public string Pattern;
        public CmdType Cmd;
        public bool Extract;
        public int ExtractId;

        public ncLexerLink(string pattern, CmdType cmd, bool extract, int extractId)
        {
            Pattern = pattern;
            Cmd = cmd;
            Extract = extract;
            ExtractId = extractId;
        }
    }
}
