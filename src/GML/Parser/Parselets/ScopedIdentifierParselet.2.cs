/*
 * Parses a dotted identifier chain, an optional minus followed by two numbers, then a scope token
 * and a final identifier. All of these tokens go into one scoped-identifier node.
 */
using System.Collections.Generic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;

namespace DalroMex.Feather.GML.Parser.Parselets {
	internal sealed class ScopedIdentifierParselet : IPrefixExpressionParselet {
		public Expression Parse(Parser parser, Token token) {
			List<Token> AccessorTokens = [];
			// The list alternates identifiers and dots, so for a.b.c it ends as a, dot, b, dot, c.
			while (true) {
				Token Identifier = parser.Take(TokenType.Identifier);
				AccessorTokens.Add(Identifier);

				Token Dot = parser.MatchAndTakeToken(TokenType.Dot);
				if (Dot == null) {
					break;
				}

				AccessorTokens.Add(Dot);
			}

			// Ambiguous case.
			// Could be `Accessor.Identifier` OR `Accessor - (ArithmeticExpression)`
			List<Token> ArityTokens = [];
			// With no minus, Subtract stays null and ArityTokens stays empty.
			Token Subtract = parser.MatchAndTakeToken(TokenType.Subtract);
			if (Subtract != null) {
				ArityTokens.Add(parser.Take(TokenType.Number));
				ArityTokens.Add(parser.Take(TokenType.Number));
			}

			Token Scope = parser.Take(TokenType.Scope);
			Token Identifier2 = parser.Take(TokenType.Identifier);

			return new ScopedIdentifierExpression(token, AccessorTokens, Subtract, ArityTokens, Scope, Identifier2);
		}
	}
}
