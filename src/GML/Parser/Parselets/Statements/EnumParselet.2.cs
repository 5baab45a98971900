/*
 * Parses an enum declaration: the name, the left brace, comma-separated members and the right
 * brace. Each member has an optional = followed by a value expression. The members and both brace
 * tokens are stored on the resulting node.
 */
using System.Collections.Generic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements {
	internal sealed class EnumParselet : IPrefixStatementParselet {
		public Expression Parse(Parser parser, Token token) {
			List<EnumExpression.Declaration> Declarations = [];
			Token Identifier = parser.Take(TokenType.Identifier);
			Token LeftBraceToken = parser.Take(TokenType.LeftBrace);

			if (parser.Match(TokenType.RightBrace) == false) {
				// At least one declaration inside the braces
				Token Identifier2, Assign, Comma;
				do {
					// Checking for } at the top of the loop lets a trailing comma end the list: in
					// { A, B = 2, } the third pass stops here.
					if (parser.Match(TokenType.RightBrace)) {
						break;
					}

					Identifier2 = parser.Take(TokenType.Identifier);
					Assign      = parser.MatchAndTakeToken(TokenType.Assign);
					Expression Expression = Assign != null
						? parser.ParseExpression(0, true)
						: null;
					// A member with no comma after it ends the loop, so the next token must then
					// be the closing brace.
					Comma = parser.MatchAndTakeToken(TokenType.Comma);
					Declarations.Add(new EnumExpression.Declaration(Identifier2, Assign, Expression, Comma));
				} while (Comma != null);
			}

			Token RightBraceToken = parser.Take(TokenType.RightBrace);
			EnumExpression Expr = new EnumExpression(token, Identifier, Declarations) {
				LeftBraceToken  = LeftBraceToken,
				RightBraceToken = RightBraceToken
			};
			return Expr;
		}
	}
}
