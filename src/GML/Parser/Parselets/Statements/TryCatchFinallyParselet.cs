/*
 * Parses a try block, then an optional catch clause with a parenthesized identifier and its block,
 * then an optional finally block. The tokens and blocks of any missing clause stay null on the
 * resulting node.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements {
	internal sealed class TryCatchFinallyParselet : IPrefixStatementParselet {
		public Expression Parse(Parser parser, Token token) {
			Expression TryBlock = parser.ParseBlock(true);

			// `catch` block is optional. Catch block without `finally` is possible.
			Token LeftParenToken = null;
			Token IdentifierToken = null;
			Token RightParenToken = null;
			Expression CatchBlock = null;

			Token TryCatchToken = parser.MatchAndTakeToken(TokenType.Catch);
			// The catch clause requires (, an identifier and ) in that order before its block.
			if (TryCatchToken != null) {
				LeftParenToken = parser.Take(TokenType.LeftParen);
				IdentifierToken = parser.Take(TokenType.Identifier);
				RightParenToken = parser.Take(TokenType.RightParen);
				CatchBlock = parser.ParseBlock(true);
			}

			// `finally` block is optional.
			Expression FinallyBlock = null;
			// This check runs whether or not catch was found, so a try followed directly by
			// finally also parses.
			Token FinallyToken = parser.MatchAndTakeToken(TokenType.Finally);
			if (FinallyToken != null) {
				FinallyBlock = parser.ParseBlock(true);
			}

			TryCatchFinallyExpression Expr = new TryCatchFinallyExpression(token, TryBlock, TryCatchToken, IdentifierToken, CatchBlock, FinallyToken, FinallyBlock) {
				LeftParenToken  = LeftParenToken,
				RightParenToken = RightParenToken,
			};
			return Expr;
		}
	}
}
