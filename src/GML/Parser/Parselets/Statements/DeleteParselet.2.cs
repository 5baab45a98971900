/*
 * Parses the operand at precedence 0 as a full expression and wraps it with the given token in a
 * delete node.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements {
	internal sealed class DeleteParselet : IPrefixExpressionParselet {
		public Expression Parse(Parser parser, Token token) {
			Expression Expression = parser.ParseExpression(0, true);
			return new DeleteExpression(token, Expression);
		}
	}
}
