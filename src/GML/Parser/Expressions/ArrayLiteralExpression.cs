/*
 * Represents an array literal as its element expressions plus the comma tokens between them, with
 * the closing token stored as EndToken. The start token is the inherited base Token, so the span
 * runs from that token to the stored end. The copy constructor replaces the elements and commas
 * but keeps that end.
 */
using System.Collections.Generic;
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
    public sealed class ArrayLiteralExpression : Expression
    {
        public IReadOnlyList<Expression> Expressions { get; }

        public IReadOnlyList<Token> CommaTokens { get; }

        public override Token EndToken { get; }

        public ArrayLiteralExpression(Token token, Token endToken, IReadOnlyList<Expression> expressions, IReadOnlyList<Token> commaTokens)
            : base(token)
        {
            Expressions = expressions;
            CommaTokens = commaTokens;

            EndToken = endToken;
        }

        public ArrayLiteralExpression(ArrayLiteralExpression expression, IReadOnlyList<Expression> expressions, IReadOnlyList<Token> commaTokens)
            : base(expression)
        {
            Expressions = expressions;
            CommaTokens = commaTokens;

            EndToken = expression.EndToken;
        }

        [DebuggerStepThrough]
        public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.Visit(this);

        public override bool NodeEquals(Expression other)
        {
            if (ReferenceEquals(this, other))
                return true;

            if (!(other is ArrayLiteralExpression that))
                return false;

            // Elements are compared structurally and commas by token equality. Both lists must
            // match in count and pairwise, so a literal with one extra comma token differs from an
            // otherwise identical one.
            return CollectionEquals(Expressions, that.Expressions)
                && CollectionEquals(CommaTokens, that.CommaTokens)
                && base.NodeEquals(other);
        }

        public override int GetHashCode()
        {
            int hash = base.GetHashCode();

            // Comma tokens are not hashed; elements are folded in order, so reordering the
            // elements usually changes the hash.
            hash = hash * 397 ^ (EndToken != null ? EndToken.GetHashCode() : 0);
            for (int i = 0; i < Expressions.Count; i++)
            {
                var expr = Expressions[i];
                hash = hash * 397 ^ expr.GetHashCode();
            }

            return hash;
        }
    }
}
