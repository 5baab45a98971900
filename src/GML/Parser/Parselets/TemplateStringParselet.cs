/*
 * Parses a template string into one StringExpression whose arguments mix literal parts and
 * embedded expressions. It reads tokens after the opening token until a terminator or the end of
 * the stream, and each literal part gets its own newline lint check.
 */
namespace DalroMex.Feather.GML.Parser.Parselets;

using DalroMex.Feather.GML.Parser.Expressions;
using Lexer;
using System.Collections.Generic;

/// <summary>
/// Represents a templated string prefix parselet
/// </summary>
internal sealed class TemplateStringParselet : IPrefixExpressionParselet {
    /// <inheritdoc/>
    public Expression Parse(Parser parser, Token token) {
        if (token.Value.IndexOf('\n') != -1) {
            parser.LintMessages.Add(LintType.Error, token, "GM1100", "New line within string");
        }

        List<Expression> arguments = new List<Expression>();
        while (true) {
            Token currentToken = parser.Peek();
            // End of stream is consumed and ends the loop, so an unterminated template keeps only
            // the parts read so far and has no terminator argument.
            if (currentToken.Type == TokenType.EndOfStream) {
                parser.Take();
                break;
            }

            if (currentToken.Type == TokenType.TemplateStringPart) {
                currentToken = parser.Take(); // Consume the template start token

                StringExpression templateExpression = new(currentToken, null);
                if (currentToken.Value.IndexOf('\n') != -1) {
                    parser.LintMessages.Add(LintType.Error, currentToken, "GM1100", "New line within string");
                }

                arguments.Add(templateExpression);
            } else if (currentToken.Type == TokenType.TemplateStringTerminator) {
                // The terminator becomes the last argument, holding the trailing text; unlike the
                // other parts it gets no newline check.
                currentToken = parser.Take(); // Consume the template  end token
                StringExpression templateExpression = new(currentToken, null);
                arguments.Add(templateExpression);
                break;
            } else {
                // Any other token starts an embedded expression, so text part, expression,
                // terminator arrive as three arguments in source order.
                Expression expression = parser.ParseExpression();
                arguments.Add(expression);
            }
        }

        return new StringExpression(token, arguments);
    }
}
