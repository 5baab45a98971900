using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
	internal sealed class BinaryOperatorParselet : IInfixExpressionParselet
	{
		public int Precedence { get; }

		public BinaryOperatorParselet(int precedence)
		{
			Precedence = precedence;
		}

		public Expression Parse(Parser parser, Expression left, Token token)
		{
			// An Assign token inside an expression is rewritten as EqualTo, so "a = b" in this
			// position is read as a comparison.
			if (token.Type == TokenType.Assign)
			{
				token = new Token(token, TokenType.EqualTo);
			}
			
			// The right operand is parsed at this operator's own precedence, which makes chains of
			// operators at the same level left-associative; the flag passed along is true only for
			// ConditionalAnd, ConditionalOr and ConditionalXor.
			bool isLogical = token.Type is TokenType.ConditionalAnd or TokenType.ConditionalOr or TokenType.ConditionalXor;
			Expression right = parser.ParseExpression(Precedence, isLogical);

			return new BinaryOperatorExpression(token, left, token.Type, right);
		}
	}
}
