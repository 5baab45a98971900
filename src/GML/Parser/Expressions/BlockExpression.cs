/*
 * Represents a sequence of expressions, optionally wrapped in braces. Both constructors reject a
 * null list with ArgumentNullException, so StartToken, NodeEquals and GetHashCode can read Count
 * without a null check. The list may still be empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
    public sealed class BlockExpression : Expression
    {
        public IReadOnlyList<Expression> Expressions { get; }

        public override Token StartToken
        {
            get
            {
                if (LeftBraceToken != null)
                    return LeftBraceToken;

                // An empty block with no left brace has no start token, so this returns null.
                if (Expressions.Count <= 0)
                    return null;

                var first = Expressions[0];
                return first.LeftBraceToken ?? first.StartToken;
            }
        }

        /// <summary>
        /// Without a right brace, the block ends at its last expression's end; an empty unbraced
        /// block ends at its own token.
        /// </summary>
        public override Token EndToken => RightBraceToken ?? Expressions?.LastOrDefault()?.EndToken ?? Token;

        public BlockExpression(Token token, IReadOnlyList<Expression> expressions)
            : base(token) {
            Expressions = expressions ?? throw new ArgumentNullException(nameof(expressions));
        }

        public BlockExpression(BlockExpression expression, IReadOnlyList<Expression> expressions)
            : base(expression) {
            Expressions = expressions ?? throw new ArgumentNullException(nameof(expressions));
        }

        [DebuggerStepThrough]
        public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.Visit(this);

        public override bool NodeEquals(Expression other)
        {
            if (ReferenceEquals(this, other))
                return true;

            if (!(other is BlockExpression that))
                return false;

            return CollectionEquals(Expressions, that.Expressions)
                && base.NodeEquals(other);
        }

        public override int GetHashCode()
        {
            int hash = base.GetHashCode();

            // Child hashes are folded in order; the brace tokens enter only through
            // base.GetHashCode.
            for (int i = 0; i < Expressions.Count; i++)
            {
                var expr = Expressions[i];
                hash = hash * 397 ^ expr.GetHashCode();
            }

            return hash;
        }
    }
}
