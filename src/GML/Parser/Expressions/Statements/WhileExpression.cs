/*
 * Represents a while loop with a condition and a body, either of which may be null; the second
 * constructor rebuilds it around new children while passing the existing node to the base.
 */
using JetBrains.Annotations;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;
namespace DalroMex.Feather.GML.Parser.Expressions.Statements;
public sealed class WhileExpression : Expression
{
    public Expression Conditional { get; }
    public Expression Body { get; }
    /// <summary>
    /// Ends at the closing brace when one is recorded, else at the body, then the condition, then
    /// the keyword token.
    /// </summary>
    public override Token EndToken => RightBraceToken ?? Body?.EndToken ?? Conditional?.EndToken ?? Token;
    public WhileExpression([NotNull] Token token, Expression conditional, Expression body) : base(token)
    {
        Conditional = conditional;
        Body = body;
    }

    public WhileExpression(WhileExpression expression, Expression conditional, Expression body) : base(expression)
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
        if (other is not WhileExpression expr)
            return false;
        // Condition, body and then the base part must all match.
        return Equals(Conditional, expr.Conditional) && Equals(Body, expr.Body) && base.NodeEquals(other);
    }

    public override int GetHashCode() => (base.GetHashCode() * 397 ^ (Conditional != null ? Conditional.GetHashCode() : 0)) * 397 ^ (Body != null ? Body.GetHashCode() : 0);
}
