/*
 * Parses a repeat loop: a count expression followed by a body read by ParseBlock, with no token
 * taken between them.
 */
namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using Lexer;

/// <summary>
/// Represents a repeat loop prefix parselet
/// </summary>
internal sealed class RepeatParselet : IPrefixStatementParselet {
    /// <inheritdoc/>
    public Expression Parse(Parser parser, Token token) {
        Expression check = parser.ParseExpression();
        Expression expression = parser.ParseBlock(false);
        return new RepeatExpression(token, check, expression);
    }
}
