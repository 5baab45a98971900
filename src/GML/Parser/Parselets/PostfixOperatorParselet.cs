/*
 * Infix parselet for postfix operators. It consumes no further tokens, wrapping the left
 * expression with the operator token and type. Its precedence comes from the constructor.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
    internal sealed class PostfixOperatorParselet : IInfixExpressionParselet
    {
        public int Precedence { get; }

        public PostfixOperatorParselet(int precedence)
        {
            Precedence = precedence;
        }

        public Expression Parse(Parser parser, Expression left, Token token)
        {
            return new PostfixOperatorExpression(token, token.Type, left);
        }
    }
}
