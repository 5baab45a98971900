/*
 * Parses a switch statement: the subject, then groups of consecutive case or default labels, each
 * followed by statements up to the next label or the closing brace. Each group becomes one branch
 * whose block carries the last label token of the group.
 */
using System.Collections.Generic;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;

namespace DalroMex.Feather.GML.Parser.Parselets.Statements {
	internal sealed class SwitchParselet : IPrefixStatementParselet {
		public Expression Parse(Parser parser, Token token) {
			Expression Expression    = parser.ParseExpression(0, true);
			Token LeftBraceToken     = parser.Take(TokenType.LeftBrace);
			Token RightBraceToken;
			List<SwitchExpression.Branch> Branches = [];
			// Despite its name, this flag is set once any default label is seen anywhere in this
			// switch, so a second default raises the error.
			bool  DoubleDefaults = false;

			while ((RightBraceToken = parser.MatchAndTakeToken(TokenType.RightBrace)) == null) {
				List<SwitchExpression.BranchConditional> Conditionals = [];
				Token BranchToken = null;
				// Stacked labels such as case 1: case 2: all land in the same Conditionals list
				// and share one body.
				while (true) {
					// Conditional is optional for the final statement.
					if (parser.Match(TokenType.Case)) {
						BranchToken = parser.Take();
						Expression ConditionalExpression = parser.ParseExpression(0, true);
						Token ColonToken       = parser.Take(TokenType.Colon);
						Conditionals.Add(new SwitchExpression.BranchConditional(BranchToken, ConditionalExpression, ColonToken));
					} else if (parser.Match(TokenType.Default)) {
						BranchToken = parser.Take(TokenType.Default);
						Token ColonToken = parser.Take(TokenType.Colon);
						Conditionals.Add(new SwitchExpression.BranchConditional(BranchToken, null, ColonToken));

						if (DoubleDefaults) {
							parser.LintMessages.Add(LintType.Error, BranchToken, "GM1100", "Switch statement already contains a default case.");
						}
						DoubleDefaults = true;
					} else {
						break;
					}
				}

				if (Conditionals.Count > 0) {
					List<Expression> BodyStatements = new List<Expression>(8);
					while (true) {
						// For case 1: a(); b(); default: the body ends at default and holds two
						// blocks.
						if (parser.Match(TokenType.Case)
						 || parser.Match(TokenType.Default)
						 || parser.Match(TokenType.EndOfStream)
						 || parser.Match(TokenType.RightBrace)
						 ) {
							break;
						}

						Expression Block = parser.ParseBlock(false);
						BodyStatements.Add(Block);
					}


					Branches.Add(new SwitchExpression.Branch(Conditionals, new BlockExpression(BranchToken, BodyStatements)));
				} else {
					// Don't enter infinite loop
					Token Peek = parser.Peek();
					parser.LintMessages.Add(LintType.Error, Peek, "GM1100", "Expected 'case' or 'default' but found {0} instead.", Peek.Type);
					break;
				}
			}

			return new SwitchExpression(token, Expression, Branches) {
				LeftBraceToken  = LeftBraceToken,
				RightBraceToken = RightBraceToken
			};
		}
	}
}
