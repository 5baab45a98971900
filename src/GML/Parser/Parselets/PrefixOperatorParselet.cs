using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets
{
	internal sealed class PrefixOperatorParselet : IPrefixExpressionParselet
	{
		private readonly int precedence;

		public PrefixOperatorParselet(int precedence)
		{
			this.precedence = precedence;
		}

		public Expression Parse(Parser parser, Token token)
		{
            // The operand is parsed at this operator's precedence, so "-a.b" applies to the whole
            // "a.b", while lower-precedence operators stay outside.
            Expression expression = parser.ParseExpression(precedence, false);

            // A minus written directly against a number literal folds into a negative literal:
            // "-5" gives a number -5 whose text is "-5", whereas "- 5" and "-(5)" stay prefix nodes.
            if (token.Type == TokenType.Subtract && expression is NumberExpression number && number.LeftParenToken == null && string.IsNullOrEmpty(number.Token.Whitespace))
            {
                token.Value = "-" + number.Token.Value;
                return new NumberExpression(token, -number.Value);
            }
            
            return new PrefixOperatorExpression(token, token.Type, expression);
		}
	}
}
