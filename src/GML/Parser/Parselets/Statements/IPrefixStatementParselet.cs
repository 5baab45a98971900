using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements
{
    /// <summary>
    /// parse‐time interface for statement‐level prefix parselets
    /// </summary>
    internal interface IPrefixStatementParselet
    {
        /// <summary>
        /// Called with the statement's first token already consumed; the result is still an
        /// Expression.
        /// </summary>
        Expression Parse(Parser parser, Token token);
    }
}
