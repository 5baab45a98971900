/*
 * Represents a macro definition as tokens rather than parsed expressions: an optional config
 * token, a colon, the name and the raw body tokens. Name reads and writes through the name token,
 * and the copy constructor shares the same token objects and body list with the source node, so
 * renaming either node renames both.
 */
using System.Linq;
using JetBrains.Annotations;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;
namespace DalroMex.Feather.GML.Parser.Expressions.Statements;
public sealed class MacroExpression : Expression
{
    public Token ConfigToken { get; }
    public Token ColonToken { get; }
    public Token NameToken { get; }
    public System.Collections.Generic.IReadOnlyList<Token> BodyTokens { get; }
    /// <summary>
    /// An empty body list ends the macro at its start token.
    /// </summary>
    public override Token EndToken => BodyTokens.LastOrDefault() ?? StartToken;
    public string Name
    {
        get => NameToken.Value;
        // Writes into the shared Token, so every holder of that token sees the new name and its
        // hash code changes.
        set => NameToken.Value = value;
    }
    /// <summary>
    /// Null when the macro has no config token.
    /// </summary>
    public string Config => ConfigToken?.Value;
    public MacroExpression([NotNull] Token token, Token configToken, Token colonToken, Token nameToken, System.Collections.Generic.IReadOnlyList<Token> bodyTokens) : base(token)
    {
        ConfigToken = configToken;
        ColonToken = colonToken;
        NameToken = nameToken;
        BodyTokens = bodyTokens;
    }

    public MacroExpression(MacroExpression expression) : base(expression)
    {
        NameToken = expression.NameToken;
        ConfigToken = expression.ConfigToken;
        ColonToken = expression.ColonToken;
        BodyTokens = expression.BodyTokens;
    }
    [System.Diagnostics.DebuggerStepThrough]
    public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.Visit(this);

    public override bool NodeEquals(Expression other)
    {
        if (ReferenceEquals(this, other))
            return true;
        if (other is not MacroExpression expr)
            return false;
        // The colon token counts for equality but is left out of the hash, which stays consistent.
        return Token.Equals(ConfigToken, expr.ConfigToken) && Token.Equals(ColonToken, expr.ColonToken) && Token.Equals(NameToken, expr.NameToken) && CollectionEquals(BodyTokens, expr.BodyTokens) && base.NodeEquals(other);
    }

    /// <summary>
    /// The body list hashes element by element, as equality compares it, so two
    /// equal macros with separate lists hash alike.
    /// </summary>
    public override int GetHashCode() => ((base.GetHashCode() * 397 ^ (NameToken != null ? NameToken.GetHashCode() : 0)) * 397 ^ (ConfigToken != null ? ConfigToken.GetHashCode() : 0)) * 397 ^ (BodyTokens != null ? BodyTokens.Aggregate(0, (h, t) => h * 397 ^ (t != null ? t.GetHashCode() : 0)) : 0);
}
