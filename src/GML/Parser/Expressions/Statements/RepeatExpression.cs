/*
 * Represents a repeat loop: a controlling expression (Conditional) and a body, either of which may
 * be null. NodeEquals and GetHashCode use the same two children plus the base part.
 */
using JetBrains.Annotations;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;
namespace DalroMex.Feather.GML.Parser.Expressions.Statements;
public sealed class RepeatExpression : Expression
{
    public Expression Conditional { get; }
    public Expression Body { get; }
    /// <summary>
    /// Unlike for and while, no closing-brace token is consulted: the end comes from the body, then
    /// the controlling expression, then the keyword token.
    /// </summary>
    public override Token EndToken => Body?.EndToken ?? Conditional?.EndToken ?? Token;
    public RepeatExpression([NotNull] Token token, Expression conditional, Expression body) : base(token)
    {
        Conditional = conditional;
        Body = body;
    }

    public RepeatExpression(RepeatExpression expression, Expression conditional, Expression body) : base(expression)
    {
        Conditional = conditional;
        Body = body;
    }
    [System.Diagnostics.DebuggerStepThrough]
    public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.Visit(this);

    public override bool NodeEquals(Expression other)
    {
        if (ReferenceEquals(this, other))
            return true;
        if (other is not RepeatExpression expr)
            return false;
        return Equals(Conditional, expr.Conditional) && Equals(Body, expr.Body) && base.NodeEquals(other);
    }

    /// <summary>
    /// Children that are null add zero to the hash.
    /// </summary>
    public override int GetHashCode() => (base.GetHashCode() * 397 ^ (Conditional != null ? Conditional.GetHashCode() : 0)) * 397 ^ (Body != null ? Body.GetHashCode() : 0);
}
