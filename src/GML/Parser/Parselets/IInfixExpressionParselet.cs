using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
    /// <summary>
    /// parse‐time interface for expression‐level infix parselets
    /// </summary>
    internal interface IInfixExpressionParselet
    {
        /// <summary>
        /// The parser compares this number with the current binding level to decide whether the
        /// operator takes left.
        /// </summary>
        int Precedence { get; }

        /// <summary>
        /// left is the expression already parsed; token is the consumed operator.
        /// </summary>
        Expression Parse(Parser parser, Expression left, Token token);
    }
}
