/*
 * Evaluates an expression text to a double by recursive descent, parsing and computing in the same
 * pass. Evaluate resets the text and position fields, which every level shares as its cursor, and
 * then calls Or. Each level calls the next tighter one, down through And, Not, Comparison, Sum,
 * Product and Unary to Primary, which reads numbers, groups and function calls. Symbol and Word
 * skip whitespace before they match anything.
 */
using System;
using System.Globalization;

namespace MeshGeneration
{
    /// <summary>
    /// The expression evaluator: numbers in invariant form, + - * / ^ and unary minus, [ ] and ( )
    /// groups, comparisons giving 1 or 0 (equality within the tolerance), AND OR NOT, and the
    /// functions SIN COS TAN (argument times the angle factor), ASIN ACOS ATAN (result divided by
    /// it), SQRT ABS ROUND FIX FUP. A malformed text throws.
    /// </summary>
    internal class Evaluator
    {
        /// <summary>
        /// Multiplies trig arguments and divides inverse-trig results; with π/180, SIN 90 is
        /// sin(π/2) = 1 and ATAN 1 gives 45.
        /// </summary>
        private readonly double angleFactor;
        /// <summary>
        /// EQ and NE compare the difference with this; with 0.001, 1 EQ 1.0005 gives 1.
        /// </summary>
        private readonly double tolerance;
        private string text;
        private int position;

        internal Evaluator(double angleFactor, double tolerance)
        {
            this.angleFactor = angleFactor;
            this.tolerance = tolerance;
        }

        internal double Evaluate(string expression)
        {
            // Upper-casing lets keywords and function names be written in any case, and turns an
            // exponent e into the E that Number looks for.
            text = expression.ToUpperInvariant();
            position = 0;
            double result = Or();
            // Only whitespace may follow the top level, so "1 2" stops at the 2 and throws instead
            // of giving 1.
            Skip();
            if (position < text.Length)
            {
                throw new FormatException(expression);
            }
            return result;
        }

        private double Or()
        {
            double left = And();
            while (Word("OR"))
            {
                double right = And();
                // Any nonzero value counts as true and the result is 1 or 0; both sides are always
                // evaluated, since parsing and computing happen together.
                left = left != 0 || right != 0 ? 1 : 0;
            }
            return left;
        }

        private double And()
        {
            double left = Not();
            while (Word("AND"))
            {
                double right = Not();
                left = left != 0 && right != 0 ? 1 : 0;
            }
            return left;
        }

        private double Not()
        {
            if (Word("NOT"))
            {
                // NOT covers a whole comparison, so NOT 1 EQ 2 is 1, and it may repeat, as in NOT
                // NOT 1.
                return Not() == 0 ? 1 : 0;
            }
            return Comparison();
        }

        private double Comparison()
        {
            double left = Sum();
            // Two-character symbols are tried before their one-character prefixes, so <= is not
            // read as < and then =. A comparison returns at once, so in 1 LT 2 LT 3 the second LT
            // is left unread and Evaluate throws.
            if (Symbol("<=") || Word("LE")) return left <= Sum() ? 1 : 0;
            if (Symbol(">=") || Word("GE")) return left >= Sum() ? 1 : 0;
            if (Symbol("<>") || Word("NE")) return Math.Abs(left - Sum()) > tolerance ? 1 : 0;
            if (Symbol("=") || Word("EQ")) return Math.Abs(left - Sum()) <= tolerance ? 1 : 0;
            if (Symbol("<") || Word("LT")) return left < Sum() ? 1 : 0;
            if (Symbol(">") || Word("GT")) return left > Sum() ? 1 : 0;
            return left;
        }

        private double Sum()
        {
            double left = Product();
            while (true)
            {
                // Works left to right, so 5 - 2 - 1 is 2.
                if (Symbol("+")) left += Product();
                else if (Symbol("-")) left -= Product();
                else return left;
            }
        }

        private double Product()
        {
            double left = Unary();
            while (true)
            {
                // Division by zero follows double arithmetic and gives an infinity or NaN instead
                // of throwing.
                if (Symbol("*")) left *= Unary();
                else if (Symbol("/")) left /= Unary();
                else return left;
            }
        }

        // Unary minus binds looser than ^, so -2^2 is -4.
        private double Unary()
        {
            if (Symbol("-")) return -Unary();
            if (Symbol("+")) return Unary();
            double value = Primary();
            // Unary reads the exponent, so ^ groups to the right and the exponent can carry its
            // own sign: 2^3^2 is 512 and 2^-1 is 0.5.
            if (Symbol("^")) return Math.Pow(value, Unary());
            return value;
        }

        private double Primary()
        {
            Skip();
            // Both kinds of bracket hold a full expression, including logic and comparisons, and
            // each must be closed by its own kind.
            if (Symbol("(")) return Close(")");
            if (Symbol("[")) return Close("]");
            if (position < text.Length && (char.IsDigit(text[position]) || text[position] == '.'))
            {
                return Number();
            }
            // A name is a run of letters, and each function's argument is a single Primary. So SIN
            // 30 + 1 is (SIN 30) + 1. A negative argument needs brackets, as in ABS[-2], because
            // Primary reads no sign.
            int start = position;
            while (position < text.Length && char.IsLetter(text[position])) position++;
            string name = text.Substring(start, position - start);
            switch (name)
            {
                case "SIN": return Math.Sin(Primary() * angleFactor);
                case "COS": return Math.Cos(Primary() * angleFactor);
                case "TAN": return Math.Tan(Primary() * angleFactor);
                case "ASIN": return Math.Asin(Primary()) / angleFactor;
                case "ACOS": return Math.Acos(Primary()) / angleFactor;
                case "ATAN": return Math.Atan(Primary()) / angleFactor;
                case "SQRT": return Math.Sqrt(Primary());
                case "ABS": return Math.Abs(Primary());
                // Halves round away from zero: ROUND 2.5 is 3 and ROUND[-2.5] is -3.
                case "ROUND": return Math.Round(Primary(), MidpointRounding.AwayFromZero);
                // FIX rounds toward minus infinity and FUP toward plus infinity, so FIX[-1.5] is
                // -2.
                case "FIX": return Math.Floor(Primary());
                case "FUP": return Math.Ceiling(Primary());
            }
            throw new FormatException(text);
        }

        private double Close(string closing)
        {
            double value = Or();
            if (!Symbol(closing))
            {
                // "(1]" throws here, because a group must close with the bracket that opened it.
                throw new FormatException(text);
            }
            return value;
        }

        private double Number()
        {
            // Digits and points are taken loosely; a text such as 1.2.3 reaches double.Parse,
            // which rejects it.
            int start = position;
            while (position < text.Length && (char.IsDigit(text[position]) || text[position] == '.')) position++;
            // An E is an exponent only when a digit, or a sign and a digit, follow it.
            if (position + 1 < text.Length && text[position] == 'E')
            {
                int next = position + 1;
                // The sign is taken only when a character follows it, and the digit test then
                // decides. So 1E-3 is 0.001, while in 2EQ2 the E stays unread and is then read as
                // the comparison EQ, giving 1.
                if ((text[next] == '+' || text[next] == '-') && next + 1 < text.Length) next++;
                if (char.IsDigit(text[next]))
                {
                    position = next;
                    while (position < text.Length && char.IsDigit(text[position])) position++;
                }
            }
            // Invariant culture keeps the point as the decimal separator whatever the system
            // locale is.
            return double.Parse(text.Substring(start, position - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private bool Symbol(string symbol)
        {
            Skip();
            if (string.CompareOrdinal(text, position, symbol, 0, symbol.Length) == 0)
            {
                position += symbol.Length;
                return true;
            }
            return false;
        }

        // A keyword stands alone: the letter after it does not continue a name.
        private bool Word(string word)
        {
            Skip();
            int end = position + word.Length;
            // Only the character after the keyword is checked. So OR is found in 1 OR 0 but not in
            // ORX, and a letter before the keyword is never looked at.
            if (string.CompareOrdinal(text, position, word, 0, word.Length) == 0 && (end >= text.Length || !char.IsLetter(text[end])))
            {
                position = end;
                return true;
            }
            return false;
        }

        private void Skip()
        {
            while (position < text.Length && char.IsWhiteSpace(text[position])) position++;
        }
    }
}
