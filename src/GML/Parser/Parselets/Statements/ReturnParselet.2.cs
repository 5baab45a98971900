using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements {
	internal sealed class ReturnParselet : IPrefixStatementParselet {
		public Expression Parse(Parser parser, Token token) {
			// "Operand" can be either an expression ("return") or a statement ("return myVar += 5").
			// Ideally, this'd parse a statements/assignment but we don't actually support that grammar. "return a = b;" is invalid.
			// Valid: "return a == b"
			// Invalid: "return a = b;"

			Expression Expression;
			// These tokens begin a statement or close a construct, so return has no value before
			// them.
			switch (parser.Peek().Type) {
				case TokenType.Var:
				case TokenType.GlobalVar:
				case TokenType.Static:
				case TokenType.Enum:
				case TokenType.Return:
				case TokenType.If:
				case TokenType.Else:
				case TokenType.For:
				case TokenType.While:
				case TokenType.With:
				case TokenType.Repeat:
				case TokenType.Do:
				case TokenType.Continue:
				case TokenType.Break:
				case TokenType.Switch:
				case TokenType.Exit:
				case TokenType.Try:
				case TokenType.Throw:
				case TokenType.Semicolon:
				case TokenType.RightParen:
				case TokenType.RightSquare:
				case TokenType.RightBrace:
				case TokenType.Macro:
				case TokenType.EndOfStream:
					Expression = null;
					break;

				default:
					Expression = parser.ParseExpression(0, true);
					break;
			}

			return new ReturnExpression(token, Expression);
		}
	}
}
