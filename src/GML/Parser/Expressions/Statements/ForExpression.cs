/*
 * Represents a parsed for loop as four optional child expressions (initializer, condition, step
 * and body) plus the three semicolon tokens of its header. One constructor builds it from its
 * keyword token; the other passes an existing node to the base and takes new children. Visitors
 * reach it through Accept, and NodeEquals compares children, semicolon tokens and then the base
 * part.
 */
using JetBrains.Annotations;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;
namespace DalroMex.Feather.GML.Parser.Expressions.Statements;
public sealed class ForExpression : Expression
{
    public Expression Initializer { get; }
    public Expression Conditional { get; }
    public Expression Statement { get; }
    public Expression Body { get; }
    public Token InitializerSemicolonToken { get; }
    public Token ConditionalSemicolonToken { get; }
    public Token StatementSemicolonToken { get; }
    /// <summary>
    /// The end is the first present item scanning backward: closing brace, body, step, condition,
    /// initializer, and finally the keyword token; a for(;;) with no body or brace ends at its
    /// keyword.
    /// </summary>
    public override Token EndToken => RightBraceToken ?? Body?.EndToken ?? Statement?.EndToken ?? Conditional?.EndToken ?? Initializer?.EndToken ?? Token;
    public ForExpression([NotNull] Token token, Expression initializer, Expression conditional, Expression statement, Expression body, Token initializerSemicolonToken, Token conditionalSemicolonToken, Token statementSemicolonToken) : base(token)
    {
        Initializer = initializer;
        Conditional = conditional;
        Statement = statement;
        Body = body;
        InitializerSemicolonToken = initializerSemicolonToken;
        ConditionalSemicolonToken = conditionalSemicolonToken;
        StatementSemicolonToken = statementSemicolonToken;
    }

    public ForExpression(ForExpression expression, Expression initializer, Expression conditional, Expression statement, Expression body, Token initializerSemicolonToken, Token conditionalSemicolonToken, Token statementSemicolonToken) : base(expression)
    {
        Initializer = initializer;
        Conditional = conditional;
        Statement = statement;
        Body = body;
        InitializerSemicolonToken = initializerSemicolonToken;
        ConditionalSemicolonToken = conditionalSemicolonToken;
        StatementSemicolonToken = statementSemicolonToken;
    }
    /// <summary>
    /// Double dispatch: hands this node to the visitor's Visit overload for ForExpression; the
    /// attribute makes the debugger step over it.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.Visit(this);

    public override bool NodeEquals(Expression other)
    {
        if (ReferenceEquals(this, other))
            return true;
        if (other is not ForExpression expr)
            return false;
        return Equals(Initializer, expr.Initializer) && Equals(Conditional, expr.Conditional) && Equals(Statement, expr.Statement) && Equals(Body, expr.Body) && Token.Equals(InitializerSemicolonToken, expr.InitializerSemicolonToken) && Token.Equals(ConditionalSemicolonToken, expr.ConditionalSemicolonToken) && Token.Equals(StatementSemicolonToken, expr.StatementSemicolonToken) && base.NodeEquals(other);
    }

    /// <summary>
    /// The semicolon tokens that NodeEquals compares are left out of the hash, which keeps it
    /// consistent with equality.
    /// </summary>
    public override int GetHashCode() => ((((base.GetHashCode() * 397) ^ (Initializer != null ? Initializer.GetHashCode() : 0)) * 397 ^ (Conditional != null ? Conditional.GetHashCode() : 0)) * 397 ^ (Statement != null ? Statement.GetHashCode() : 0)) * 397 ^ (Body != null ? Body.GetHashCode() : 0);
}
