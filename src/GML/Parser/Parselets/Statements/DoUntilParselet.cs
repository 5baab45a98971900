/*
 * Parses a do loop in source order: the body first, then a required until keyword, then the
 * condition.
 */
namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using Lexer;

/// <summary>
/// Represents a do until statement prefix parselet
/// </summary>
internal sealed class DoUntilParselet : IPrefixStatementParselet {
    /// <inheritdoc/>
    public Expression Parse(Parser parser, Token token) {
        // The body must be fully read before the until token can be taken.
        Expression expression = parser.ParseBlock(false);
        Token untilToken = parser.Take(TokenType.Until);
        Expression conditional = parser.ParseExpression();

        return new DoUntilExpression(token, untilToken, conditional, expression);
    }
}
