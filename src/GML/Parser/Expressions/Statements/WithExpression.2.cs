/*
 * Represents a with statement: the keyword token, a captured expression (Capture) and a body. The
 * keyword token is kept in WithToken and reported as StartToken, and the copy-style constructor
 * keeps the existing node's WithToken rather than taking a new one.
 */
using JetBrains.Annotations;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;
namespace DalroMex.Feather.GML.Parser.Expressions.Statements;
public sealed class WithExpression : Expression
{
    public Token WithToken { get; }
    public Expression Capture { get; }
    public Expression Body { get; }
    public override Token StartToken => WithToken;
    /// <summary>
    /// Same backward fallback as while: closing brace, body, capture, then keyword token.
    /// </summary>
    public override Token EndToken => RightBraceToken ?? Body?.EndToken ?? Capture?.EndToken ?? Token;
    public WithExpression([NotNull] Token token, Expression capture, Expression body) : base(token)
    {
        WithToken = token;
        Capture = capture;
        Body = body;
    }

    public WithExpression(WithExpression expression, Expression capture, Expression body) : base(expression)
    {
        WithToken = expression.WithToken;
        Capture = capture;
        Body = body;
    }
    [System.Diagnostics.DebuggerStepThrough]
    public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.Visit(this);

    public override bool NodeEquals(Expression other)
    {
        if (ReferenceEquals(this, other))
            return true;
        if (other is not WithExpression expr)
            return false;
        return Token.Equals(WithToken, expr.WithToken) && Equals(Capture, expr.Capture) && Equals(Body, expr.Body) && base.NodeEquals(other);
    }

    /// <summary>
    /// WithToken takes part in NodeEquals but not in the hash, which stays consistent with
    /// equality.
    /// </summary>
    public override int GetHashCode() => (base.GetHashCode() * 397 ^ (Capture != null ? Capture.GetHashCode() : 0)) * 397 ^ (Body != null ? Body.GetHashCode() : 0);
}
