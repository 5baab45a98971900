/*
 * Represents a throw statement holding the thrown value in Expression. The second constructor
 * takes any existing expression for the base part and the thrown value separately; equality
 * compares the thrown value then the base part, while end token and hash come from the base class.
 */
using JetBrains.Annotations;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;
namespace DalroMex.Feather.GML.Parser.Expressions.Statements;
public sealed class ThrowExpression : Expression
{
    public Expression Expression { get; }
    public ThrowExpression([NotNull] Token token, Expression expression) : base(token)
    {
        Expression = expression;
    }

    public ThrowExpression(Expression expression, Expression throwExpression) : base(expression)
    {
        Expression = throwExpression;
    }
    [System.Diagnostics.DebuggerStepThrough]
    public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.Visit(this);
    public override bool NodeEquals(Expression other)
    {
        if (ReferenceEquals(this, other))
            return true;
        if (other is not ThrowExpression expr)
            return false;
        return Equals(Expression, expr.Expression) && base.NodeEquals(other);
    }
}
