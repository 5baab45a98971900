/*
 * Represents a scope-switching statement as an immutable tree node that holds the keyword token,
 * the captured scope expression and the body. Visitors walk it through Accept, and NodeEquals
 * compares nodes by structure. The second constructor builds a replacement node that keeps the
 * original keyword token but takes new children.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace DalroMex.Feather.GML.Parser.Expressions.Statements;

public sealed class WithExpression : Expression {
    public Token WithToken { get; }
    public Expression Capture { get; }
    public Expression Body { get; }
    public override Token StartToken => WithToken;
    /// <summary>
    /// Falls back in order: RightBraceToken, then the end of Body, then the end of Capture, then
    /// Token, so a partly parsed node still reports an end.
    /// </summary>
    public override Token EndToken => RightBraceToken ?? Body?.EndToken ?? Capture?.EndToken ?? Token;

    public WithExpression(Token token, Expression capture, Expression body) : base(token) {
        WithToken = token;
        Capture = capture;
        Body = body;
    }

    public WithExpression(WithExpression expression, Expression capture, Expression body) : base(expression) {
        WithToken = expression.WithToken;
        Capture = capture;
        Body = body;
    }

    [DebuggerStepThrough]
    public override T Accept<T>(IExpressionVisitor<T> visitor) {
        // Throws InsufficientExecutionStackException on very deep nesting instead of overflowing
        // the stack during recursive visits.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        return visitor.Visit(this);
    }

    public override bool NodeEquals(Expression other) {
        if (this == other) {
            return true;
        } else if (other is not WithExpression expression) {
            return false;
        } else {
            // Keyword tokens compare by value through the null-aware Token.Equals, while children
            // use object.Equals, which treats two null children as equal.
            return
                Token.Equals(WithToken, expression.WithToken) &&
                Equals(Capture, expression.Capture) &&
                Equals(Body, expression.Body) &&
                base.NodeEquals(other);
        }
    }

    public override int GetHashCode() {
        return (base.GetHashCode() * 397 ^ (Capture != null ? Capture.GetHashCode() : 0)) * 397 ^ (Body != null ? Body.GetHashCode() : 0);
    }
}
