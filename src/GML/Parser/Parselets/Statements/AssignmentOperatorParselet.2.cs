/*
 * Parses the right-hand side at precedence 0 and builds a binary node whose operator is the
 * assignment token's own type.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements {
	public sealed class AssignmentOperatorParselet : IInfixStatementParselet {
		public Expression Parse(Parser parser, Expression left, Token token) {
			Expression Right = parser.ParseExpression(0, true);
			return new BinaryOperatorExpression(token, left, token.Type, Right);
		}
	}
}
