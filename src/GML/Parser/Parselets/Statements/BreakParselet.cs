/*
 * Turns the break keyword into a BreakExpression holding only that token; nothing after it is
 * consumed.
 */
namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using Lexer;

/// <summary>
/// Represents a break statement prefix parselet
/// </summary>
internal sealed class BreakParselet : IPrefixStatementParselet {
    /// <inheritdoc/>
    public Expression Parse(Parser parser, Token token) {
        return new BreakExpression(token);
    }
}
