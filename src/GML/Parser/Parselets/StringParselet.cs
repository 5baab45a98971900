/*
 * Wraps a string token in a StringExpression with no parts, and reports a lint error when its text
 * contains a newline.
 */
namespace DalroMex.Feather.GML.Parser.Parselets;

using DalroMex.Feather.GML.Parser.Expressions;
using Lexer;

/// <summary>
/// Represents a string prefix parselet
/// </summary>
internal sealed class StringParselet : IPrefixExpressionParselet {
    /// <inheritdoc/>
    public Expression Parse(Parser parser, Token token) {
        // The type check limits the newline error to String tokens; a token of any other type is
        // wrapped unchecked.
        if (token.Type == TokenType.String && token.Value.IndexOf('\n') != -1) {
            parser.LintMessages.Add(LintType.Error, token, "GM1100", "New line within string");
        }

        return new StringExpression(token, null);
    }
}
