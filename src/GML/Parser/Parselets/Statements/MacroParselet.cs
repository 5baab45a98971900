/*
 * Parses a macro declaration. The name may be written alone or as an identifier, a colon and a
 * name. After that come the raw body tokens up to a macro terminator or the end of the stream,
 * kept as an unparsed token list.
 */
namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;
using Lexer;
using System.Collections.Generic;

/// <summary>
/// Represents a macro declaration statement prefix parselet:
/// #macro Foo Bar
/// #macro Bar Baz
/// etc...
/// </summary>
internal sealed class MacroParselet : IPrefixStatementParselet {
    /// <inheritdoc/>
    public Expression Parse(Parser parser, Token token) {
        List<Token> macroTokens = new List<Token>(4);

        Token declaredTypeIdentifier = parser.Take(TokenType.Identifier);
        Token colon = parser.MatchAndTakeToken(TokenType.Colon);
        Token actualIdentifier;

        // With a colon, the first identifier becomes declaredTypeIdentifier and the second the
        // macro name. Without one, the first identifier is the name and declaredTypeIdentifier is
        // set to null.
        if (colon != null) {
            actualIdentifier = parser.Take(TokenType.Identifier);
        } else {
            actualIdentifier = declaredTypeIdentifier;
            declaredTypeIdentifier = null;
        }

        while (true) {
            Token macroToken = parser.Take();

            // The terminator or end-of-stream token is consumed but not stored in the body.
            if (macroToken.Type == TokenType.MacroTerminator || macroToken.Type == TokenType.EndOfStream) {
                break;
            }

            macroTokens.Add(macroToken);
        }

        return new MacroExpression(token, declaredTypeIdentifier, colon, actualIdentifier, macroTokens);
    }
}
