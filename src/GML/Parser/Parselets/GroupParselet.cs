/*
 * Prefix parselet for a parenthesised expression. It returns the inner expression itself, not a
 * wrapper, with the parentheses recorded on it.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
	internal sealed class GroupParselet : IPrefixExpressionParselet
	{
		public Expression Parse(Parser parser, Token token)
		{
			Expression groupExpression = parser.ParseExpression(0, true);
            
			// (expr)
			if (groupExpression.LeftParenToken == null)
			{
				groupExpression.LeftParenToken = token;
				groupExpression.RightParenToken = parser.Take(TokenType.RightParen);
			}
			// ((expr))
			else
			{
				// For ((x)) the outer left token replaces the inner one, and the inner whitespace
				// and text are appended to its Value. The existing right token likewise absorbs
				// the outer one's, so one pair holds both.
				Token originalLeftParen = groupExpression.LeftParenToken;

				groupExpression.LeftParenToken = token;
				groupExpression.LeftParenToken.Value += originalLeftParen.Whitespace;
				groupExpression.LeftParenToken.Value += originalLeftParen.Value;

				Token originalRightParen = parser.Take(TokenType.RightParen);

				groupExpression.RightParenToken.Value += originalRightParen.Whitespace;
				groupExpression.RightParenToken.Value += originalRightParen.Value;
			}

			return groupExpression;
		}
	}
}
