/*
 * Builds a string node with no parts from the given token. It reports an error only when a token
 * of type String contains a newline.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets {
	internal sealed class StringParselet : IPrefixExpressionParselet {
		public Expression Parse(Parser parser, Token token) {
			if ((token.Type == TokenType.String) && (token.Value.IndexOf('\n') != -1)) {
				parser.LintMessages.Add(LintType.Error, token, "GM1100", "New line within string");
			}
			return new StringExpression(token, null);
		}
	}
}
