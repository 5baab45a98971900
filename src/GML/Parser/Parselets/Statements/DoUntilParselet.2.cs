/*
 * Parses the body block first, then a required until token, then the condition expression. All of
 * them are stored with the opening token in one node.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements {
	internal sealed class DoUntilParselet : IPrefixStatementParselet {
		public Expression Parse(Parser parser, Token token) {
			Expression Body = parser.ParseBlock(false);
			Token UntilToken = parser.Take(TokenType.Until);
			Expression Expression = parser.ParseExpression(0, true);

			return new DoUntilExpression(token, UntilToken, Expression, Body);
		}
	}
}
