/*
 * Represents a return statement with an optional value in Body; the second constructor swaps in a
 * new value while passing the existing node to the base.
 */
using JetBrains.Annotations;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;
namespace DalroMex.Feather.GML.Parser.Expressions.Statements;
public sealed class ReturnExpression : Expression
{
    public Expression Body { get; }
    /// <summary>
    /// A bare return, with Body null, ends at StartToken instead of at a value.
    /// </summary>
    public override Token EndToken => Body?.EndToken ?? StartToken;
    public ReturnExpression([NotNull] Token token, Expression body) : base(token)
    {
        Body = body;
    }

    public ReturnExpression(ReturnExpression expression, Expression body) : base(expression)
    {
        Body = body;
    }
    [System.Diagnostics.DebuggerStepThrough]
    public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.Visit(this);

    public override bool NodeEquals(Expression other)
    {
        if (ReferenceEquals(this, other))
            return true;
        if (other is not ReturnExpression expr)
            return false;
        // Compares the value first, then the base part.
        return Equals(Body, expr.Body) && base.NodeEquals(other);
    }

    public override int GetHashCode() => base.GetHashCode() * 397 ^ (Body != null ? Body.GetHashCode() : 0);
}
