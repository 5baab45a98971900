/*
 * Represents a parsed if statement: a condition, a then branch, an optional else branch and the
 * tokens for then and else. The second constructor rebuilds a node around new children while
 * keeping the existing node's then and else tokens.
 */
using JetBrains.Annotations;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;
namespace DalroMex.Feather.GML.Parser.Expressions.Statements;
public sealed class IfExpression : Expression
{
    public Expression Conditional { get; }
    public Expression Then { get; }
    public Expression Else { get; }
    public Token ElseToken { get; }
    public Token ThenToken { get; }
    /// <summary>
    /// Ends at the else branch when present, otherwise at the then branch; with neither present the
    /// result is null, since there is no fallback to the keyword token.
    /// </summary>
    public override Token EndToken => Else?.EndToken ?? Then?.EndToken;
    public IfExpression([NotNull] Token token, Token elseToken, Token thenToken, Expression conditional, Expression thenExpression, Expression elseExpression) : base(token)
    {
        Conditional = conditional;
        Then = thenExpression;
        Else = elseExpression;
        ElseToken = elseToken;
        ThenToken = thenToken;
    }

    public IfExpression(IfExpression expression, Expression conditional, Expression then, Expression @else) : base(expression)
    {
        Conditional = conditional;
        Then = then;
        Else = @else;
        ElseToken = expression.ElseToken;
        ThenToken = expression.ThenToken;
    }
    [System.Diagnostics.DebuggerStepThrough]
    public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.Visit(this);
    public override bool NodeEquals(Expression other)
    {
        if (ReferenceEquals(this, other))
            return true;
        if (other is not IfExpression expr)
            return false;
        return Equals(Conditional, expr.Conditional) && Equals(Then, expr.Then) && Equals(Else, expr.Else) && Token.Equals(ElseToken, expr.ElseToken) && Token.Equals(ThenToken, expr.ThenToken) && base.NodeEquals(other);
    }

    /// <summary>
    /// Unlike most nodes here, the hash also mixes in the else and then tokens, each contributing
    /// zero when absent.
    /// </summary>
    public override int GetHashCode() => ((((((base.GetHashCode() * 397) ^ (Conditional != null ? Conditional.GetHashCode() : 0)) * 397) ^ (Then != null ? Then.GetHashCode() : 0)) * 397 ^ (Else != null ? Else.GetHashCode() : 0)) * 397 ^ (ElseToken != null ? ElseToken.GetHashCode() : 0)) * 397 ^ (ThenToken != null ? ThenToken.GetHashCode() : 0);
}
