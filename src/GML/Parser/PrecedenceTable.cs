/*
 * Gives each operator a binding strength from 1 to 17; operators that share a number sit at the
 * same level. Multiplication at 13 outranks Addition at 12, so a + b * c groups as a + (b * c).
 * BitXor at 10 sits above BitAnd at 9 and BitOr at 8, so a | b ^ c groups as a | (b ^ c).
 */
using System.Runtime.CompilerServices;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Parselets;
using DalroMex.Feather.GML.Parser.Parselets.Statements;

namespace DalroMex.Feather.GML.Parser
{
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
        /// <summary>
        /// All six comparison and equality operators share level 7, so this table alone does not
        /// decide how a chain like a &lt; b == c groups.
        /// </summary>
        public const int LesserThan = 7;
        public const int GreaterThan = 7;
        public const int LesserThanOrEqual = 7;
        public const int GreaterThanOrEqual = 7;
        public const int EqualsTo = 7;
        public const int NotEqualsTo = 7;
        public const int ConditionalXor = 6;
        public const int ConditionalAnd = 5;
        public const int ConditionalOr = 4;
        public const int NullishCoalesce = 3;
        public const int Ternary = 2;
        public const int Assignment = 1;
        // Higher numbers bind tighter (i.e. higher precedence).
    }
}
