/*
 * Parses the delete keyword followed by one full expression, the target, into a DeleteExpression.
 */
namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using Lexer;

/// <summary>
/// Represents a delete expression prefix parselet
/// </summary>
internal sealed class DeleteParselet : IPrefixExpressionParselet {
    /// <inheritdoc/>
    public Expression Parse(Parser parser, Token token) {
        Expression expression = parser.ParseExpression();
        return new DeleteExpression(token, expression);
    }
}
