/*
 * Represents a binary operation as a left operand, an operator token type and a right operand,
 * with a span that reaches out to enclosing braces. Only Left can be replaced after construction,
 * and only through the explicit interface member, so the public property stays read-only for
 * ordinary callers.
 */
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;
using System.Diagnostics;

namespace DalroMex.Feather.GML.Parser.Expressions
{
    [DebuggerDisplay("BinOp '{Operator.ToString()}'")]
    public sealed class BinaryOperatorExpression : Expression, IBinaryOperatorNewParseletInterop
    {
        public Expression Left { get; private set; }

        public Expression Right { get; }

        public TokenType Operator { get; }

        public override Token StartToken
        {
            get
            {
                // The node's own left brace wins; otherwise the left operand's brace is used, then
                // its start token. When the left operand is wrapped in braces, the span therefore
                // begins at that brace rather than inside it.
                if (LeftBraceToken != null)
                    return LeftBraceToken;

                if (Left == null)
                    return null;

                return Left.LeftBraceToken ?? Left.StartToken;
            }
        }

        public override Token EndToken
        {
            get
            {
                // Mirrors StartToken on the right side and also reaches the right operand's
                // terminating semicolon before its end token, so a right operand ending in ";"
                // ends the span at that semicolon.
                if (RightBraceToken != null)
                    return RightBraceToken;

                if (Right == null)
                    return null;

                return Right.RightBraceToken ?? Right.TerminatingSemicolon ?? Right.EndToken;
            }
        }

        public BinaryOperatorExpression(Token token, Expression left, TokenType op, Expression right)
            : base(token)
        {
            Left = left;
            Operator = op;
            Right = right;
        }

        public BinaryOperatorExpression(BinaryOperatorExpression expression, Expression left, TokenType op, Expression right)
            : base(expression)
        {
            Left = left;
            Operator = op;
            Right = right;
        }

        /// <summary>
        /// This is the only way Left changes after construction, reached only by casting to the
        /// interface. Left takes part in NodeEquals and GetHashCode, so replacing it changes both
        /// results.
        /// </summary>
        void IBinaryOperatorNewParseletInterop.HACK_SetLeft(Expression expr) => Left = expr;

        [DebuggerStepThrough]
        public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.Visit(this);

        public override bool NodeEquals(Expression other)
        {
            if (ReferenceEquals(this, other))
                return true;

            if (!(other is BinaryOperatorExpression that))
                return false;

            // Operator is compared here and is part of the hash, so equal nodes share a hash code.
            return Operator == that.Operator
                && Equals(Left, that.Left)
                && Equals(Right, that.Right)
                && base.NodeEquals(other);
        }

        public override int GetHashCode()
        {
            return ((((base.GetHashCode() * 397) ^ (Left != null ? Left.GetHashCode() : 0)) * 397) ^ (Right != null ? Right.GetHashCode() : 0)) * 397
                ^ Operator.GetHashCode();
        }
    }
}
