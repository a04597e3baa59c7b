// Stand-in for the program's hidden string table (App.Strings.StringTable), which is not part of
// this source. It returns only what the callers need in order to run: the "no marker" sentinel,
// the number format and decimal separators that PathProcessor.EvaluateExpression writes values
// with, and the grouping and sign that the expression evaluator reads back. Names and labels
// (Text12, Text291, Text293) are left empty.
using System.Globalization;

namespace App.Strings
{
    internal static class StringTable
    {
        // The "no marker" sentinel compared with MachineState.CurrentMarker.
        internal static string Text0() { return string.Empty; }
        // Number format: round-trip, so the evaluator reads back the same double.
        internal static string Text2() { return "R"; }
        // The current culture's decimal separator, replaced by the invariant one.
        internal static string Text3() { return CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator; }
        internal static string Text4() { return CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator; }
        // Negative opening, closing and opening of a grouped value.
        internal static string Text5() { return "(-"; }
        internal static string Text6() { return ")"; }
        internal static string Text7() { return "("; }
        internal static string Text12() { return string.Empty; }
        internal static string Text291() { return string.Empty; }
        internal static string Text293() { return string.Empty; }
    }
}
