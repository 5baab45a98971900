/*
 * Parses a with statement: the instance expression is read before the body, matching the token
 * order, and both go into a node with the starting token.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions.Statements;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements
{
    internal sealed class WithParselet : IPrefixStatementParselet
    {
        public Expressions.Expression Parse(Parser parser, Lexer.Token token)
        {
            var instanceExpression = parser.ParseExpression();
            var body = parser.ParseBlock(false);
            return new WithExpression(token, instanceExpression, body);
        }
    }
}
