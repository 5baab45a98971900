/*
 * Parses a for loop: a parenthesised header of initializer, condition and incrementor, each
 * optional, then the body. Both parens and the separating semicolons are kept; the two separators
 * inside the header are required and the one after the incrementor is optional.
 */
namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using Lexer;

/// <summary>
/// Represents a for loop prefix parselet
/// </summary>
internal sealed class ForParselet : IPrefixStatementParselet {
    /// <inheritdoc/>
    public Expression Parse(Parser parser, Token token) {
        Token leftParen = parser.Take(TokenType.LeftParen);

        Expression initializer = null;
        if (!parser.Match(TokenType.Semicolon)) {
            // The initializer is read as a statement rather than an expression, and stays null
            // when the first semicolon follows at once.
            initializer = parser.ParseStatement(false);
        }

        Token initializerSemicolon = parser.Take(TokenType.Semicolon);

        Expression conditional = null;
        if (!parser.Match(TokenType.Semicolon)) {
            conditional = parser.ParseExpression();
        }

        Token conditionalSemicolon = parser.Take(TokenType.Semicolon);

        Expression incrementor = null;
        // The incrementor is skipped when a semicolon or the right paren follows, so for (i = 0; i
        // < n;) leaves it null.
        if (!parser.Match(TokenType.Semicolon) && !parser.Match(TokenType.RightParen)) {
            incrementor = parser.ParseBlock(false);
        }

        // incrementorSemicolon is null when the header closes straight after the incrementor.
        Token incrementorSemicolon = parser.MatchAndTakeToken(TokenType.Semicolon);

        Token rightParen = parser.Take(TokenType.RightParen);

        Expression expression = parser.ParseBlock(false);
        return new ForExpression(token, initializer, conditional, incrementor, expression, initializerSemicolon, conditionalSemicolon, incrementorSemicolon) {
            LeftParenToken = leftParen,
            RightParenToken = rightParen
        };
    }
}
