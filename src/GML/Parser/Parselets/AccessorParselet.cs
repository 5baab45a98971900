/*
 * Infix parselet for accessor brackets. After the opening token it parses one index. A second
 * index follows a comma: the grid form requires it, the array form allows it, and other accessor
 * types read only one. It then takes the closing square bracket.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
	internal sealed class AccessorParselet : IInfixExpressionParselet
	{
		public int Precedence => 17;

		public Expression Parse(Parser parser, Expression left, Token token)
		{
			Token secondStarToken = null;
			Expression index = parser.ParseExpression(0, true);
			Expression secondIndex = null;

			if (token.Type == TokenType.AccessorGrid)
			{
				// Take is used here, not MatchAndTakeToken, so the comma is expected for the grid
				// form rather than merely tried.
				secondStarToken = parser.Take(TokenType.Comma);
				secondIndex = parser.ParseExpression(0, true);
			}
			else if (token.Type == TokenType.AccessorArray)
			{
				if ((secondStarToken = parser.MatchAndTakeToken(TokenType.Comma)) != null)
					secondIndex = parser.ParseExpression(0, true);
			}

			Token bracketRToken = parser.Take(TokenType.RightSquare);

			return new AccessorExpression(
				token,
				bracketRToken,
				left,
				token.Type,
				index,
				secondIndex,
				secondStarToken
			);
		}
	}
}
