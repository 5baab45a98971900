/*
 * Represents a switch statement: a subject expression and an ordered list of branches, where each
 * branch groups a list of case labels over a single body expression. Nested Branch and
 * BranchConditional carry their own equality and hashing, so the list comparison in NodeEquals and
 * the per-branch fold in GetHashCode can use them. Branch rejects a null label list or body at
 * construction, and BranchConditional rejects null case and colon tokens.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;
namespace DalroMex.Feather.GML.Parser.Expressions.Statements;
public sealed class SwitchExpression : Expression
{
    public Expression Conditional { get; }
    public IReadOnlyList<Branch> Branches { get; }
    /// <summary>
    /// Falls back from the closing brace to the last branch's body end, then to the keyword token;
    /// with no branches LastOrDefault gives null and the keyword token is used.
    /// </summary>
    public override Token EndToken => RightBraceToken ?? Branches.LastOrDefault()?.Body?.EndToken ?? Token;
    public SwitchExpression([NotNull] Token token, Expression conditional, IReadOnlyList<Branch> branches) : base(token)
    {
        Conditional = conditional;
        Branches = branches;
    }

    public SwitchExpression(SwitchExpression expression, Expression conditional, IReadOnlyList<Branch> branches) : base(expression)
    {
        Conditional = conditional;
        Branches = branches;
    }
    [System.Diagnostics.DebuggerStepThrough]
    public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.Visit(this);
    public override bool NodeEquals(Expression other)
    {
        if (ReferenceEquals(this, other))
            return true;
        if (other is not SwitchExpression expr)
            return false;
        return Equals(Conditional, expr.Conditional) && CollectionEquals(Branches, expr.Branches) && base.NodeEquals(other);
    }

    public override int GetHashCode()
    {
        int hashCode = base.GetHashCode();
        hashCode = hashCode * 397 ^ (Conditional != null ? Conditional.GetHashCode() : 0);
        // Branches are folded in order, so the same branches in another order usually hash
        // differently.
        foreach (var branch in Branches)
            hashCode = hashCode * 397 ^ branch.GetHashCode();
        return hashCode;
    }

    public sealed class Branch
    {
        public IReadOnlyList<BranchConditional> Conditionals { get; }
        public Expression Body { get; }
        public Branch([NotNull] IReadOnlyList<BranchConditional> conditionals, [NotNull] Expression body)
        {
            Conditionals = conditionals ?? throw new System.ArgumentNullException(nameof(conditionals));
            Body = body ?? throw new System.ArgumentNullException(nameof(body));
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;
            if (obj is not Branch other)
                return false;
            return CollectionEquals(Conditionals, other.Conditionals) && Expression.Equals(Body, other.Body);
        }
        public override int GetHashCode()
        {
            // unchecked lets the multiplications wrap on overflow instead of throwing, even when
            // overflow checking is enabled for the build.
            unchecked
            {
                int hashCode = Body.GetHashCode();
                for (int i = 0; i < Conditionals.Count; i++)
                {
                    var current = Conditionals[i];
                    // A null label contributes the fixed value 892 instead of throwing, and each
                    // step multiplies by 397, so label order affects the hash.
                    hashCode = (hashCode * 397) ^ (current == null ? 892 : current.GetHashCode());
                }

                return hashCode;
            }
        }
    }
    public sealed class BranchConditional
    {
        public Token CaseToken { get; }
        public Token ColonToken { get; }
        /// <summary>
        /// The only member allowed to be null; the constructor checks only the two tokens.
        /// </summary>
        public Expression Expression { get; }
        public BranchConditional([NotNull] Token caseToken, Expression expression, [NotNull] Token colonToken)
        {
            CaseToken = caseToken ?? throw new System.ArgumentNullException(nameof(caseToken));
            Expression = expression;
            ColonToken = colonToken ?? throw new System.ArgumentNullException(nameof(colonToken));
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;
            if (obj is not BranchConditional other)
                return false;
            return Token.Equals(CaseToken, other.CaseToken) && Token.Equals(ColonToken, other.ColonToken) && Expressions.Expression.Equals(Expression, other.Expression);
        }
        /// <summary>
        /// System.HashCode.Combine is seeded per process, so these hashes differ between runs and
        /// must not be stored.
        /// </summary>
        public override int GetHashCode() => System.HashCode.Combine(CaseToken, ColonToken, Expression);
    }
}
