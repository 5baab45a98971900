/*
 * Parses a switch statement: the switched value, a left brace, then branches until a right brace.
 * Each branch gathers consecutive case or default labels, then statements up to the next label,
 * the right brace or the end of stream. A second default anywhere is reported as a lint error, and
 * a token that starts no label ends the parse early.
 */
namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using Lexer;
using System.Collections.Generic;

/// <summary>
/// Represents a switch statement prefix parselet
/// </summary>
internal sealed class SwitchParselet : IPrefixStatementParselet {
    /// <inheritdoc/>
    public Expression Parse(Parser parser, Token token) {
        Expression value = parser.ParseExpression();
        Token leftBrace = parser.Take(TokenType.LeftBrace);

        List<SwitchExpression.Branch> branches = new List<SwitchExpression.Branch>();
        // hasDefault spans all branches, so a repeated default is caught even in a later branch.
        bool hasDefault = false;
        Token rightBrace;
        // The loop ends when a right brace is taken; if it exits early, rightBrace stays null.
        while ((rightBrace = parser.MatchAndTakeToken(TokenType.RightBrace)) == null) {
            List<SwitchExpression.BranchConditional> conditionals = new List<SwitchExpression.BranchConditional>();
            Token caseToken = null;

            // Stacked labels such as case 1: case 2: fall into one branch, and caseToken ends up
            // as the last label read.
            while (true) {
                if (parser.Match(TokenType.Case)) {
                    caseToken = parser.Take();
                    Expression caseValue = parser.ParseExpression();
                    Token colon = parser.Take(TokenType.Colon);
                    conditionals.Add(new SwitchExpression.BranchConditional(caseToken, caseValue, colon));
                } else if (parser.Match(TokenType.Default)) {
                    caseToken = parser.Take(TokenType.Default);
                    Token defaultColon = parser.Take(TokenType.Colon);
                    conditionals.Add(new SwitchExpression.BranchConditional(caseToken, null, defaultColon));
                    // The duplicate default is still added to the branch; it only raises a lint
                    // error.
                    if (hasDefault) {
                        parser.LintMessages.Add(LintType.Error, caseToken, "GM1100", "Switch statement already contains a default case.");
                    }

                    hasDefault = true;
                } else {
                    break;
                }
            }

            if (conditionals.Count > 0) {
                List<Expression> statements = new List<Expression>(8);

                while (true) {
                    // None of these stop tokens is consumed here; the next label or the brace is
                    // handled by the outer loops.
                    if (parser.Match(TokenType.Case) || parser.Match(TokenType.Default) || parser.Match(TokenType.EndOfStream) || parser.Match(TokenType.RightBrace)) {
                        break;
                    }

                    var statement = parser.ParseBlock(false);
                    statements.Add(statement);
                }

                // The statement block is tagged with the last label token of the branch.
                branches.Add(new SwitchExpression.Branch(conditionals, new BlockExpression(caseToken, statements)));
            } else {
                // With no label, the token is reported but not consumed, and the loop exits with
                // rightBrace null.
                Token current = parser.Peek();
                parser.LintMessages.Add(LintType.Error, current, "GM1100", "Expected 'case' or 'default' but found {0} instead.", current.Type);
                break;
            }
        }

        return new SwitchExpression(token, value, branches) { LeftBraceToken = leftBrace, RightBraceToken = rightBrace };
    }
}
