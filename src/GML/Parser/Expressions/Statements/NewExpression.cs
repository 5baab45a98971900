/*
 * Represents a new expression wrapping the expression held in FunctionExpression; the second
 * constructor rebuilds it around a replacement while passing the existing node to the base.
 */
using JetBrains.Annotations;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;
namespace DalroMex.Feather.GML.Parser.Expressions.Statements;
public sealed class NewExpression : Expression
{
    public Expression FunctionExpression { get; }
    /// <summary>
    /// Ends where the wrapped expression ends, or at the keyword token when that expression is
    /// null.
    /// </summary>
    public override Token EndToken => FunctionExpression?.EndToken ?? Token;
    public NewExpression([NotNull] Token token, Expression functionExpression) : base(token)
    {
        FunctionExpression = functionExpression;
    }

    public NewExpression(NewExpression expression, Expression functionExpression) : base(expression)
    {
        FunctionExpression = functionExpression;
    }
    [System.Diagnostics.DebuggerStepThrough]
    public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.Visit(this);
    public override bool NodeEquals(Expression other)
    {
        if (ReferenceEquals(this, other))
            return true;
        if (other is not NewExpression expr)
            return false;
        // Equal when the wrapped expressions match and the base parts match.
        return Equals(FunctionExpression, expr.FunctionExpression) && base.NodeEquals(other);
    }

    public override int GetHashCode() => base.GetHashCode() * 397 ^ (FunctionExpression != null ? FunctionExpression.GetHashCode() : 0);
}
