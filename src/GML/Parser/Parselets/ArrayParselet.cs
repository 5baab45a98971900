/*
 * Infix parselet for array indexing after an expression. The first index is skipped when the
 * bracket closes at once, and a second index is read only after a comma. The closing square
 * bracket is taken before an ArrayExpression is built.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
	internal sealed class ArrayParselet : IInfixExpressionParselet
	{
		public int Precedence => 17;
		
		public Expression Parse(Parser parser, Expression left, Token token)
		{
			Expression indexLeft = null;
			Expression indexRight = null;
			// We won't always get an index...
			if (!parser.Match(TokenType.RightSquare))
			{
				indexLeft = parser.ParseExpression(0, true);
			}
			
			Token comma = parser.MatchAndTakeToken(TokenType.Comma);
			
			if (comma != null)
			{
				indexRight = parser.ParseExpression(0, true);
			}

			Token rightBracket = parser.Take(TokenType.RightSquare);

			return new ArrayExpression(
				token,
				rightBracket,
				left,
				indexLeft,
				indexRight,
				comma
			);
		}
	}
}
