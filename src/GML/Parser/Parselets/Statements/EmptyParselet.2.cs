/*
 * Wraps the given token in an empty-statement node without reading any further tokens.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements {
	internal sealed class EmptyParselet : IPrefixStatementParselet {
		public Expression Parse(Parser parser, Token token) {
			return new EmptyExpression(token);
		}
	}
}
