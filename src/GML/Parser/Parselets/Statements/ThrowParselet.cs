/*
 * Parses a throw statement as the throw keyword followed by one required expression, the thrown
 * value.
 */
namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using Lexer;

/// <summary>
/// Represents a throw statement prefix parselet
/// </summary>
public sealed class ThrowParselet : IPrefixStatementParselet {
    /// <inheritdoc/>
    public Expression Parse(Parser parser, Token token) {
        Expression expression = parser.ParseExpression();
        return new ThrowExpression(token, expression);
    }
}
