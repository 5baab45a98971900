using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
    /// <summary>
    /// parse‐time interface for expression‐level prefix parselets
    /// </summary>
    internal interface IPrefixExpressionParselet
    {
        /// <summary>
        /// Token is the one already consumed that starts the expression.
        /// </summary>
        Expression Parse(Parser parser, Token token);
    }
}
