/*
 * Parses a scoped identifier that starts from the prefix token. It reads a dot-separated chain of
 * identifiers, then an optional atom part (a subtract token and two numbers), then a scope token
 * and a final identifier. All of these are kept as raw tokens in one ScopedIdentifierExpression.
 */
namespace DalroMex.Feather.GML.Parser.Parselets;

using DalroMex.Feather.GML.Parser.Expressions;
using Lexer;
using System.Collections.Generic;

/// <summary>
/// Represents a scoped identifier prefix parselet: e.g. .id, self.id, global.id, etc.
/// Also supports old "atoms" e.g. @0 0 global.id (used by the IDE for instances)
/// </summary>
internal sealed class ScopedIdentifierParselet : IPrefixExpressionParselet {
    /// <inheritdoc/>
    public Expression Parse(Parser parser, Token token) {
        List<Token> identifierTokens = new List<Token>();

        // Takes at least one identifier and keeps each dot in the same list. The loop stops at the
        // first identifier with no dot after it.
        while (true) {
            Token identifier = parser.Take(TokenType.Identifier);
            identifierTokens.Add(identifier);

            Token dot = parser.MatchAndTakeToken(TokenType.Dot);
            if (dot == null) {
                break;
            }

            identifierTokens.Add(dot);
        }

        List<Token> atomTokens = new List<Token>();
        // The atom part is optional: when no subtract token follows, atStart stays null and
        // atomTokens stays empty.
        Token atStart = parser.MatchAndTakeToken(TokenType.Subtract);
        if (atStart != null) {
            atomTokens.Add(parser.Take(TokenType.Number));
            atomTokens.Add(parser.Take(TokenType.Number));
        }

        Token scope = parser.Take(TokenType.Scope);

        Token id = parser.Take(TokenType.Identifier);
        return new ScopedIdentifierExpression(token, identifierTokens, atStart, atomTokens, scope, id);
    }
}
