/*
 * Represents indexing into an expression with one or two indices, keeping the comma token between
 * them. It has the same children as the accessor node but no kind token. The first constructor
 * builds a fresh node, and the second replaces the children while keeping the source's end token
 * and shared token fields.
 */
using System;
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
    public sealed class ArrayExpression : Expression
    {
        public Expression Left { get; }

        public Expression IndexX { get; }

        public Expression IndexY { get; }

        public Token IndexXCommaToken { get; }

        /// <summary>
        /// Unlike the accessor node there is no fallback here: with a null Left the start token is
        /// null.
        /// </summary>
        public override Token StartToken => Left?.StartToken;

        public override Token EndToken { get; }

        public ArrayExpression(Token token, Token endToken,
            Expression left, Expression xIndex, Expression yIndex, Token indexXCommaToken)
            : base(token)
        {
            Left = left;
            IndexX = xIndex;
            IndexY = yIndex;

            IndexXCommaToken = indexXCommaToken;

            EndToken = endToken;
        }

        public ArrayExpression(ArrayExpression expression,
            Expression left, Expression indexX, Expression indexY, Token indexXCommaToken)
            : base(expression)
        {
            Left = left;
            IndexX = indexX;
            IndexY = indexY;

            IndexXCommaToken = indexXCommaToken;

            EndToken = expression.EndToken;
        }

        [DebuggerStepThrough]
        public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.Visit(this);

        public override bool NodeEquals(Expression other)
        {
            if (ReferenceEquals(this, other))
                return true;

            if (!(other is ArrayExpression that))
                return false;

            // Children go through Expression.Equals, so two separately built but identical index
            // trees count as equal rather than being compared by reference.
            return Equals(Left, that.Left)
                && Equals(IndexX, that.IndexX)
                && Equals(IndexY, that.IndexY)
                && Token.Equals(IndexXCommaToken, that.IndexXCommaToken)
                && base.NodeEquals(other);
        }

        public override int GetHashCode()
        {
            return ((((((base.GetHashCode() * 397) ^ (EndToken != null ? EndToken.GetHashCode() : 0)) * 397) ^
                   (Left != null ? Left.GetHashCode() : 0)) * 397) ^
                   (IndexX != null ? IndexX.GetHashCode() : 0)) * 397 ^ (IndexY != null ? IndexY.GetHashCode() : 0);
        }
    }
}
