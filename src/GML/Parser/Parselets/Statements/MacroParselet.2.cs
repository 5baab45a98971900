/*
 * Parses a macro definition into its name, an optional identifier and colon before the name, and
 * the raw tokens of its body. The body runs up to a macro terminator or the end of the stream.
 */
using System.Collections.Generic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements {
	internal sealed class MacroParselet : IPrefixStatementParselet {
		public Expression Parse(Parser parser, Token token) {
			Token Identifier = parser.Take(TokenType.Identifier);
			Token StringColon = parser.MatchAndTakeToken(TokenType.Colon);

			Token Identifier2;
			// Identifier2 always ends up holding the macro name; Identifier holds the leading
			// identifier only when a colon was found, and is null otherwise.
			if (StringColon != null) {
				Identifier2 = parser.Take(TokenType.Identifier);
			} else {
				Identifier2 = Identifier;
				Identifier  = null;
			}

			List<Token> Tokens = new(4);
			while (true) {
				Token Next = parser.Take();
				// The terminator is consumed but not stored in Tokens.
				if (Next.Type == TokenType.MacroTerminator
				 || Next.Type == TokenType.EndOfStream) {
					break;
				}

				Tokens.Add(Next);
			}

			return new MacroExpression(token, Identifier, StringColon, Identifier2, Tokens);
		}
	}
}
