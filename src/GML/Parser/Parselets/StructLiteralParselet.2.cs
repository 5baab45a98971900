/*
 * Parses struct literal members up to the closing brace, with the given token serving as the
 * opening brace. Each member has an identifier or string key, an optional colon and value, and an
 * optional comma.
 */
using System.Collections.Generic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.Utility;

namespace DalroMex.Feather.GML.Parser.Parselets {
	internal sealed class StructLiteralParselet : IPrefixExpressionParselet {
		public Expression Parse(Parser parser, Token token) {
			List<StructLiteralExpression.Definition> Declarations = [];

			if (parser.Match(TokenType.RightBrace) == false) {
				// At least one declaration inside the braces
				Token Comma;
				do {
					if (parser.Match(TokenType.RightBrace)) {
						break;
					}

					Token Identifier = parser.MatchAndTakeToken(TokenType.Identifier);
					if (Identifier == null) {
						Identifier = parser.MatchAndTakeToken(TokenType.String);
					}

					// When no valid key is found, one token is consumed and an error is reported.
					// Identifier is left null so that parsing can continue.
					if (Identifier == null) {
						Token Unexpected = parser.Take();
						parser.LintMessages.Add(LintType.Error, Unexpected, "GM1100", "Expected 'Identifier' or 'String' but found {1} instead.", Unexpected.Type.GetDescription(), Unexpected);
					}

					Expression Expression = null;
					Token Colon = parser.MatchAndTakeToken(TokenType.Colon);
					// Shorthand { a } stores key a as its own value; with neither a key nor a
					// colon, the value stays null.
					if ((Colon == null) && (Identifier != null)) {
						Expression = new IdentifierExpression(Identifier);
					} else if (Colon != null) {
						Expression = parser.ParseExpression(0, true);
					}

					Comma = parser.MatchAndTakeToken(TokenType.Comma);
					Declarations.Add(new StructLiteralExpression.Definition(Identifier, Colon, Expression, Comma));
				} while (Comma != null);
			}

			Token RightBraceToken = parser.Take(TokenType.RightBrace);
			StructLiteralExpression Expr = new StructLiteralExpression(token, Declarations) {
				LeftBraceToken  = token,
				RightBraceToken = RightBraceToken
			};
			return Expr;
		}
	}
}
