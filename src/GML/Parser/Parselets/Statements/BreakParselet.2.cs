/*
 * Builds a break node from the given token alone; no further tokens are read from the parser.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements {
	internal sealed class BreakParselet : IPrefixStatementParselet {
		public Expression Parse(Parser parser, Token token) {
			return new BreakExpression(token);
		}
	}
}
