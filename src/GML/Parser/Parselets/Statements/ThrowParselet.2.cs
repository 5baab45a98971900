/*
 * Parses the expression that follows at precedence 0 and wraps it with the given token in a throw
 * node.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements {
	public sealed class ThrowParselet : IPrefixStatementParselet {
		public Expression Parse(Parser parser, Token token) {
			Expression Expression = parser.ParseExpression(0, true);
			return new ThrowExpression(token, Expression);
		}
	}
}
