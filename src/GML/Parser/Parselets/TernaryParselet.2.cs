/*
 * Parses cond ? a : b with an infix precedence of 2. The middle operand, a required colon and the
 * right operand are each parsed at precedence 0.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets {
	internal sealed class TernaryParselet : IInfixExpressionParselet {
		public int Precedence => 2;

		public Expression Parse(Parser parser, Expression left, Token token) {
			Expression Middle = parser.ParseExpression(0, true);
			Token Colon = parser.Take(TokenType.Colon);
			Expression Rhs = parser.ParseExpression(0, true);

			return new TernaryExpression(token, Colon, left, Middle, Rhs);
		}
	}
}
