/*
 * Parses a struct literal after its left brace into key definitions, closed by a right brace. A
 * key is an identifier, a string, or a nameof(...) form that ParseNameOfKey flattens into a
 * synthetic string token while keeping its raw tokens. A key with no colon becomes a shorthand
 * whose value is an IdentifierExpression of the key. Definitions continue while a comma follows.
 */
namespace DalroMex.Feather.GML.Parser.Parselets;

using DalroMex.Feather.GML.Parser.Expressions;
using Lexer;
using System.Collections.Generic;
using Utility;

/// <summary>
/// Represents a struct literal prefix parselet: i.e. "{ :: }"
/// </summary>
internal sealed class StructLiteralParselet : IPrefixExpressionParselet {
    /// <inheritdoc/>
    public Expression Parse(Parser parser, Token token) {
        List<StructLiteralExpression.Definition> definitions = new List<StructLiteralExpression.Definition>();

        if (!parser.Match(TokenType.RightBrace)) {
            Token comma;
            do {
                // A right brace right after a comma ends the list, so a trailing comma adds no
                // empty definition.
                if (parser.Match(TokenType.RightBrace)) {
                    break;
                }

                Token identifier = parser.MatchAndTakeToken(TokenType.Identifier) ?? parser.MatchAndTakeToken(TokenType.String);

                List<Token> nameOfTokens = null;
                // nameof is treated as a key form only when a left paren follows; otherwise it
                // stays an ordinary identifier key.
                if (identifier is { Type: TokenType.Identifier, Value: "nameof" } && parser.Match(TokenType.LeftParen)) {
                    identifier = ParseNameOfKey(parser, identifier, out nameOfTokens);
                }

                // A missing key is reported and the offending token consumed so parsing moves on;
                // the definition is still added with a null key.
                if (identifier == null) {
                    Token unexpected = parser.Take();
                    parser.LintMessages.Add(LintType.Error, unexpected, "GM1100", "Expected 'Identifier' or 'String' but found {1} instead.", unexpected.Type.GetDescription(), unexpected);
                }

                Expression expression = null;

                Token colon = parser.MatchAndTakeToken(TokenType.Colon);
                // Shorthand { a } gets a as its value; when both key and colon are missing the
                // value stays null.
                if (colon == null && identifier != null) {
                    expression = new IdentifierExpression(identifier);
                } else if (colon != null) {
                    expression = parser.ParseExpression();
                }

                comma = parser.MatchAndTakeToken(TokenType.Comma);
                definitions.Add(new StructLiteralExpression.Definition(identifier, colon, expression, comma) { NameOfTokens = nameOfTokens });
            } while (comma != null);
        }

        Token rightBrace = parser.Take(TokenType.RightBrace);

        return new StructLiteralExpression(token, definitions) { LeftBraceToken = token, RightBraceToken = rightBrace };
    }

    /// <summary>
    /// Collects every token up to the matching right paren and concatenates their text into the
    /// key. Tokens without a value add their type description with surrounding quotes trimmed.
    /// </summary>
    private static Token ParseNameOfKey(Parser parser, Token nameOf, out List<Token> tokens) {
        tokens = new List<Token>() { nameOf, parser.Take(TokenType.LeftParen) };

        var text = new System.Text.StringBuilder();
        int depth = 0;

        while (!parser.Match(TokenType.EndOfStream)) {
            // Only a right paren at depth zero closes the form: in nameof(f(x)) the inner left
            // paren raises depth to 1, its close lowers it to 0, and the outer paren then stops
            // the loop.
            if (parser.Match(TokenType.RightParen) && depth == 0) {
                break;
            }

            var nameOfToken = parser.Take();
            if (nameOfToken.Type == TokenType.LeftParen) {
                depth++;
            } else if (nameOfToken.Type == TokenType.RightParen) {
                depth--;
            }

            tokens.Add(nameOfToken);
            text.Append(nameOfToken.Value ?? nameOfToken.Type.GetDescription().Trim('\''));
        }

        tokens.Add(parser.Take(TokenType.RightParen));

        // The synthetic String token takes the nameof keyword's whitespace, resource and position,
        // so it points back at where the key was written.
        return new Token(TokenType.String, text.ToString(), nameOf.Whitespace, nameOf.Resource, nameOf.Line, nameOf.Column, nameOf.Position);
    }
}
