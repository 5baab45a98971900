using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements
{
    /// <summary>
    /// parse‐time interface for statement‐level infix parselets
    /// </summary>
    internal interface IInfixStatementParselet
    {
        /// <summary>
        /// Statement-level counterpart to the infix expression parselet. It has no Precedence, so
        /// no binding-level check is applied to it.
        /// </summary>
        Expression Parse(Parser parser, Expression left, Token token);
    }
}
