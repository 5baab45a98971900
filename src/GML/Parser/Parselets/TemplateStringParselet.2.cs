/*
 * Parses a template string into a list of parts, up to a terminator or the end of the stream.
 * Literal string tokens become string nodes and anything else becomes a parsed expression.
 */
using System.Collections.Generic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets {
	internal sealed class TemplateStringParselet : IPrefixExpressionParselet {
		public Expression Parse(Parser parser, Token token) {
			if (token.Value.IndexOf('\n') != -1) {
				parser.LintMessages.Add(LintType.Error, token, "GM1100", "New line within string");
			}

			List<Expression> Parts = [];

			while (true) {
				Token Peek = parser.Peek();
				// The terminator, or the end-of-stream token, is consumed before the loop stops.
				if (Peek.Type == TokenType.TemplateStringTerminator
				 || Peek.Type == TokenType.EndOfStream) {
					// Finish
					parser.Take();
					break;
				}

				Expression Expression;
				if (Peek.Type == TokenType.String) {
					Token StringToken = parser.Take(TokenType.String);
					Expression = new StringExpression(StringToken, null);

					// Each literal piece is checked for newlines, just like the opening token
					// above.
					if (StringToken.Value.IndexOf('\n') != -1) {
						parser.LintMessages.Add(LintType.Error, StringToken, "GM1100", "New line within string");
					}
				} else {
					Expression = parser.ParseExpression(0, true);
				}

				Parts.Add(Expression);
			}

			return new StringExpression(token, Parts);
		}
	}
}
