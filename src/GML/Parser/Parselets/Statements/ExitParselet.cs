/*
 * Turns the exit keyword into an ExitExpression holding only that token; nothing after it is
 * consumed.
 */
namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using Lexer;

/// <summary>
/// Represents an exit statement prefix parselet
/// </summary>
internal sealed class ExitParselet : IPrefixStatementParselet {
    /// <inheritdoc/>
    public Expression Parse(Parser parser, Token token) {
        return new ExitExpression(token);
    }
}
