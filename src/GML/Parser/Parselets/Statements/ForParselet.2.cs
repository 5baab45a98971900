/*
 * Parses a for header and then the loop body. The header holds an initializer, a condition and a
 * finalizer separated by two semicolons, and any of the three may be empty.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements {
	internal sealed class ForParselet : IPrefixStatementParselet {
		public Expression Parse(Parser parser, Token token) {
			Token LeftParenToken = parser.Take(TokenType.LeftParen);

			Expression BodyInitializer = null;
			if (parser.Match(TokenType.Semicolon) == false) {
				// The initializer is parsed as a statement rather than an expression, so an
				// assignment such as i = 0 fits here.
				BodyInitializer = parser.ParseStatement(false);
			}

			Token Semicolon1Token = parser.Take(TokenType.Semicolon);

			Expression Condition = null;
			if (parser.Match(TokenType.Semicolon) == false) {
				Condition = parser.ParseExpression(0, true);
			}

			Token Semicolon2Token = parser.Take(TokenType.Semicolon);

			Expression BodyFinalizer = null;
			// The finalizer is skipped when ; or ) follows directly, so for (;;) leaves all three
			// header parts null.
			if (parser.Match(TokenType.Semicolon) == false && parser.Match(TokenType.RightParen) == false) {
				// Finalizer
				BodyFinalizer = parser.ParseBlock(false);
			}

			// A semicolon after the finalizer is accepted and kept; it is null when absent.
			Token FinalizerSemicolon = parser.MatchAndTakeToken(TokenType.Semicolon);
			Token RightParenToken    = parser.Take(TokenType.RightParen);
			Expression Body = parser.ParseBlock(false);

			ForExpression Expr = new ForExpression(token, BodyInitializer, Condition, BodyFinalizer, Body, Semicolon1Token, Semicolon2Token, FinalizerSemicolon) {
				LeftParenToken  = LeftParenToken,
				RightParenToken = RightParenToken,
			};
			return Expr;
		}
	}
}
