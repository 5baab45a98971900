/*
 * Parses an enum declaration: a name, then a braced list of members, each with an optional
 * assigned value, separated by commas. Braces, commas and assign tokens are all kept, so the
 * declaration can be rebuilt as written.
 */
namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using Lexer;
using System.Collections.Generic;

/// <summary>
/// Represents an enum declaration statement prefix parselet:
/// enum Foo { }
/// </summary>
internal sealed class EnumParselet : IPrefixStatementParselet {
    /// <inheritdoc/>
    public Expression Parse(Parser parser, Token token) {
        List<EnumExpression.Declaration> declarations = new List<EnumExpression.Declaration>();

        Token identifier = parser.Take(TokenType.Identifier);
        Token leftBrace = parser.Take(TokenType.LeftBrace);

        if (!parser.Match(TokenType.RightBrace)) {
            Token comma;
            do {
                // A right brace right after a comma ends the list, so a trailing comma adds no
                // empty member.
                if (parser.Match(TokenType.RightBrace)) {
                    break;
                }

                Token localIdentifier = parser.Take(TokenType.Identifier);
                Token assign = parser.MatchAndTakeToken(TokenType.Assign);

                // Members without an assign token get a null value: A, B = 5 gives A with null and
                // B with the expression 5.
                Expression expression = assign != null ? parser.ParseExpression() : null;
                // A missing comma ends the loop, so the next token is then expected to be the
                // right brace.
                comma = parser.MatchAndTakeToken(TokenType.Comma);

                declarations.Add(new EnumExpression.Declaration(localIdentifier, assign, expression, comma));
            } while (comma != null);
        }

        Token rightBrace = parser.Take(TokenType.RightBrace);

        return new EnumExpression(token, identifier, declarations) { LeftBraceToken = leftBrace, RightBraceToken = rightBrace };
    }
}
