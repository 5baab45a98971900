/*
 * Parses an if statement: a condition, an optional then keyword, a body, and an optional else
 * branch, all read in that order.
 */
namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using Lexer;

/// <summary>
/// Represents an if statement prefix parselet
/// </summary>
internal sealed class IfParselet : IPrefixStatementParselet {
    /// <inheritdoc/>
    public Expression Parse(Parser parser, Token token) {
        Expression check = parser.ParseExpression();
        // then is optional and stays null when absent.
        Token then = parser.MatchAndTakeToken(TokenType.Then);
        Expression expression = parser.ParseBlock(false);
        Expression elseExpression = null;
        // Without an else token, elseExpression stays null.
        Token elseToken = parser.MatchAndTakeToken(TokenType.Else);
        if (elseToken != null) {
            elseExpression = parser.ParseBlock(false);
        }

        return new IfExpression(token, elseToken, then, check, expression, elseExpression);
    }
}
