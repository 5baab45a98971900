/*
 * Parses a while statement by reading the condition expression before the body, matching the order
 * in which both consume tokens.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions.Statements;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements
{
    internal sealed class WhileParselet : IPrefixStatementParselet
    {
        public Expressions.Expression Parse(Parser parser, Lexer.Token token)
        {
            var condition = parser.ParseExpression();
            var body = parser.ParseBlock(false);
            return new WhileExpression(token, condition, body);
        }
    }
}
