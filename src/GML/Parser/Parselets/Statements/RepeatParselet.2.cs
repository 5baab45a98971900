/*
 * Parses a repeat statement as a count expression followed by the body block, both stored with the
 * given token.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements {
	internal sealed class RepeatParselet : IPrefixStatementParselet {
		public Expression Parse(Parser parser, Token token) {
			Expression Expression = parser.ParseExpression(0, true);
			Expression Body = parser.ParseBlock(false);

			return new RepeatExpression(token, Expression, Body);
		}
	}
}
