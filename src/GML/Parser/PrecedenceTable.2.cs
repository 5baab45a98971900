/*
 * Holds the binding strength of each operator as an integer, from 17 for postfix increment, calls,
 * indexing and member access down to 1 for assignment. A higher number binds tighter. In a + b *
 * c, Multiplication at 13 beats Addition at 12, so b * c groups first.
 */
namespace DalroMex.Feather.GML.Parser
{
    /// <summary>
    /// Operator precedence table for the parser.
    /// </summary>
    internal static class PrecedenceTable
    {
        public const int PostfixIncrement = 17;
        public const int FunctionCall = 17;
        public const int ArrayIndexing = 17;
        public const int Dot = 17;

        public const int New = 16;

        public const int PrefixIncrement = 15;

        public const int Unary = 14;

        public const int Multiplication = 13;
        public const int Division = 13;
        public const int Modulo = 13;

        public const int Addition = 12;
        public const int Subtraction = 12;

        public const int BitLeftShift = 11;
        public const int BitRightShift = 11;

        public const int BitXor = 10;

        public const int BitAnd = 9;

        public const int BitOr = 8;

        public const int LesserThan = 7;
        public const int GreaterThan = 7;
        public const int LesserThanOrEqual = 7;
        public const int GreaterThanOrEqual = 7;
        
        /// <summary>
        /// Equality shares level 7 with the relational operators, so neither group binds tighter
        /// than the other.
        /// </summary>
        public const int EqualsTo = 7;
        public const int NotEqualsTo = 7;

        public const int ConditionalXor = 6;

        public const int ConditionalAnd = 5;

        public const int ConditionalOr = 4;

        public const int NullishCoalesce = 3;

        public const int Ternary = 2;

        public const int Assignment = 1;
    }
}
