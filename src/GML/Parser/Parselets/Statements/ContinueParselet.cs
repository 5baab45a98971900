/*
 * Turns the continue keyword into a ContinueExpression holding only that token; nothing after it
 * is consumed.
 */
namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using Lexer;

/// <summary>
/// Represents a continue statement prefix parselet
/// </summary>
internal sealed class ContinueParselet : IPrefixStatementParselet {
    /// <inheritdoc/>
    public Expression Parse(Parser parser, Token token) {
        return new ContinueExpression(token);
    }
}
