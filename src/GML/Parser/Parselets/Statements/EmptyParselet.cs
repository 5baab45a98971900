namespace DalroMex.Feather.GML.Parser.Parselets.Statements;

using DalroMex.Feather.GML.Parser.Expressions;
using Lexer;

/// <summary>
/// Represents an empty prefix parselet
/// </summary>
internal sealed class EmptyParselet : IPrefixStatementParselet {
    /// <inheritdoc/>
    public Expression Parse(Parser parser, Token token) => new EmptyExpression(token);
}
