/*
 * Turns a boolean token into a BooleanExpression whose value is true only for a True token.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
	internal sealed class BooleanParselet : IPrefixExpressionParselet
	{
		public Expression Parse(Parser parser, Token token)
		{
			return new BooleanExpression(token, token.Type == TokenType.True);
		}
	}
}
