/*
 * Builds an assignment as a BinaryOperatorExpression whose operator is the assignment token's own
 * type, so each assignment operator is kept exactly.
 */
namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

using DalroMex.Feather.GML.Parser.Expressions;
using Lexer;

/// <summary>
/// Represents an assignment infix parselet: i.e. "a = b"
/// </summary>
public sealed class AssignmentOperatorParselet : IInfixStatementParselet {
    /// <inheritdoc/>
    public Expression Parse(Parser parser, Expression left, Token token) {
        // The right side is one full expression parsed after the operator token.
        Expression expression = parser.ParseExpression();
        return new BinaryOperatorExpression(token, left, token.Type, expression);
    }
}
