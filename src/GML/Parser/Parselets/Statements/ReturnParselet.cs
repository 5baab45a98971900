/*
 * Parses a return statement whose value is optional; the value is parsed only when the next token
 * can begin one.
 */
namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using Lexer;

/// <summary>
/// Represents a return statement prefix parselet
/// </summary>
internal sealed class ReturnParselet : IPrefixStatementParselet {
    /// <inheritdoc/>
    public Expression Parse(Parser parser, Token token) {
        // A peeked keyword, closing bracket, semicolon, macro or end of stream means no value. The
        // return gets a null expression and that token stays unconsumed for the caller: return;
        // leaves the semicolon, while return x + 1 parses x + 1.
        Expression expression = parser.Peek().Type switch {
            // Detect special cases
            TokenType.Var or
            TokenType.GlobalVar or
            TokenType.Static or
            TokenType.Enum or
            TokenType.Return or
            TokenType.If or
            TokenType.Else or
            TokenType.For or
            TokenType.While or
            TokenType.With or
            TokenType.Repeat or
            TokenType.Do or
            TokenType.Continue or
            TokenType.Break or
            TokenType.Switch or
            TokenType.Exit or
            TokenType.Try or
            TokenType.Throw or
            TokenType.Semicolon or
            TokenType.RightParen or
            TokenType.RightSquare or
            TokenType.RightBrace or
            TokenType.Macro or
            TokenType.EndOfStream => null,
            // Parse as values/statements are allowed
            _ => parser.ParseExpression(),
        };

        return new ReturnExpression(token, expression);
    }
}
