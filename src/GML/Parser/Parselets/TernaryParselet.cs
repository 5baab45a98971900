/*
 * Parses the conditional operator as an infix form. The already-parsed condition is the left side,
 * followed by the true branch, a required colon and the false branch.
 */
namespace DalroMex.Feather.GML.Parser.Parselets;

using DalroMex.Feather.GML.Parser.Expressions;
using Lexer;

/// <summary>
/// Represents a ternary infix parselet. i.e. "foo ? bar : baz"
/// </summary>
internal sealed class TernaryParselet : IInfixExpressionParselet {
    /// <inheritdoc/>
    public int Precedence => PrecedenceTable.Ternary;

    /// <inheritdoc/>
    public Expression Parse(Parser parser, Expression left, Token token) {
        // Both branches are read with the parser's default ParseExpression call.
        Expression trueOption = parser.ParseExpression();
        Token colon = parser.Take(TokenType.Colon);
        Expression falseOption = parser.ParseExpression();
        return new TernaryExpression(token, colon, left, trueOption, falseOption);
    }
}
