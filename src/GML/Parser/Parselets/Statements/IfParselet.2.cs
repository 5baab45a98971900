/*
 * Parses an if statement: the condition, an optional then keyword and the body block. An else
 * block is parsed only when else follows, and absent parts stay null.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements {
	internal sealed class IfParselet : IPrefixStatementParselet {
		public Expression Parse(Parser parser, Token token) {
			Expression Expression = parser.ParseExpression(0, true);

			// Then is optional, so ThenToken is null for a plain if (x) {...}.
			Token ThenToken = parser.MatchAndTakeToken(TokenType.Then);

			Expression Body = parser.ParseBlock(false);

			Expression ElseBody = null;
			Token ElseToken = parser.MatchAndTakeToken(TokenType.Else);
			if (ElseToken != null) {
				ElseBody = parser.ParseBlock(false);
			}

			return new IfExpression(token, ElseToken, ThenToken, Expression, Body, ElseBody);
		}
	}
}
